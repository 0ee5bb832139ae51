using System.Text;
using AlnoTo.Fonts;

namespace Wellavik.PDFTools.Ocr;

/// <summary>
/// Das gelernte Modell: die geernteten Glyphen als Vorlagen, jede auf 16 × 16 Punkte ihrer Tinte gebracht. Eine
/// Anfrage gilt dem Codepoint der naechsten Vorlage (euklidischer Abstand der Raster, mit Gewicht dazu der Abstand der
/// vertikalen Lage); die Zuversicht ist der Vorsprung vor der naechsten Vorlage eines anderen Codepoints.
/// </summary>
public sealed class OcrModel : IOcrClassifier
{
    private const int Seite = 16;
    private readonly List<(double[] Raster, int Codepoint, OcrVerticalMetric? Vertical)> _vorlagen = new();

    internal OcrModel(IEnumerable<OcrHarvestedGlyph> glyphs)
    {
        ArgumentNullException.ThrowIfNull(glyphs);
        foreach (var g in glyphs)
        {
            _vorlagen.Add((Raster(g.Bitmap), g.Codepoint, g.Vertical));
        }
    }

    /// <summary>
    /// Erntet ein Modell aus dem Bild bekannter Zeilen (etwa mit einer Schrift gerastert): die Glyphen der Zerlegung,
    /// von oben und von links, gehoeren der Reihe nach zu den Zeichen von <paramref name="text"/> ohne Leerraum; die
    /// vertikale Lage misst jede Zeile wie die Erkennung (hoechste Glyphe, unterste Kante).
    /// </summary>
    public static OcrModel Harvest(OcrImage image, string text, OcrSegmentationOptions? segmentation = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(text);
        var zeichen = text.EnumerateRunes().Where(r => !Rune.IsWhiteSpace(r)).Select(r => r.Value).ToList();
        var glyphs = new List<OcrHarvestedGlyph>();
        foreach (var line in OcrSegmenter.Segment(image, segmentation).Lines)
        {
            var boxen = line.Words.SelectMany(w => w.Glyphs).Select(g => g.Box).ToList();
            int hoehe = boxen.Max(b => b.Height), grundlinie = boxen.Max(b => b.Bottom);
            foreach (var box in boxen)
            {
                int codepoint = glyphs.Count < zeichen.Count ? zeichen[glyphs.Count] : -1;
                glyphs.Add(new OcrHarvestedGlyph(image.Crop(box), codepoint,
                    new OcrVerticalMetric((double)box.Height / hoehe, (double)(grundlinie - box.Y) / hoehe)));
            }
        }
        if (glyphs.Count != zeichen.Count)
        {
            throw new ArgumentException($"Das Bild zerfaellt in {glyphs.Count} Glyphen, der Text hat {zeichen.Count} Zeichen.", nameof(text));
        }
        return new OcrModel(glyphs);
    }

    /// <summary>Die Zahl der Vorlagen.</summary>
    public int Count => _vorlagen.Count;

    public OcrMatch Classify(GlyphBitmap bitmap) => ClassifyWithSize(bitmap, null, 0, null);

    /// <summary>Wie <see cref="Classify"/>, mit der vertikalen Lage (Gewicht <paramref name="weight"/>) und nur
    /// unter den Codepoints in <paramref name="allowed"/>, wo angegeben.</summary>
    public OcrMatch ClassifyWithSize(GlyphBitmap bitmap, OcrVerticalMetric? query, double weight, IReadOnlySet<int>? allowed)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        var raster = Raster(bitmap);
        int bester = -1;
        double erster = double.PositiveInfinity, zweiter = double.PositiveInfinity;
        foreach (var (vorlage, codepoint, vertical) in _vorlagen)
        {
            if (allowed is not null && !allowed.Contains(codepoint))
            {
                continue;
            }
            double summe = 0;
            for (int i = 0; i < raster.Length; i++)
            {
                double d = raster[i] - vorlage[i];
                summe += d * d;
            }
            double abstand = Math.Sqrt(summe);
            if (weight > 0 && query is { } q && vertical is { } v)
            {
                abstand += weight * Math.Sqrt((q.Height - v.Height) * (q.Height - v.Height) + (q.Top - v.Top) * (q.Top - v.Top));
            }
            if (abstand < erster)
            {
                if (codepoint != bester)
                {
                    zweiter = erster;
                }
                erster = abstand;
                bester = codepoint;
            }
            else if (codepoint != bester && abstand < zweiter)
            {
                zweiter = abstand;
            }
        }
        if (bester < 0)
        {
            return new OcrMatch(-1, double.PositiveInfinity, 0);
        }
        double zuversicht = double.IsPositiveInfinity(zweiter) ? 1 : zweiter <= 0 ? 0 : (zweiter - erster) / zweiter;
        return new OcrMatch(bester, erster, zuversicht);
    }

    /// <summary>Die Tinte der Glyphe, auf ihren Rahmen beschnitten und auf 16 × 16 Punkte (0..1) gemittelt.</summary>
    private static double[] Raster(GlyphBitmap glyph)
    {
        var raster = new double[Seite * Seite];
        int schwelle = OcrGlyphFeature.InkThreshold(glyph);
        int x0 = glyph.Width, y0 = glyph.Height, x1 = -1, y1 = -1;
        for (int y = 0; y < glyph.Height; y++)
        {
            for (int x = 0; x < glyph.Width; x++)
            {
                if (glyph.At(x, y) >= schwelle)
                {
                    x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                }
            }
        }
        if (x1 < 0)
        {
            return raster;
        }
        int w = x1 - x0 + 1, h = y1 - y0 + 1;
        for (int cy = 0; cy < Seite; cy++)
        {
            // Jede Zelle mittelt ihren Anteil am Rahmen, mindestens einen Punkt, auch wenn die Glyphe kleiner ist.
            int ya = y0 + cy * h / Seite, yb = Math.Max(ya + 1, y0 + (cy + 1) * h / Seite);
            for (int cx = 0; cx < Seite; cx++)
            {
                int xa = x0 + cx * w / Seite, xb = Math.Max(xa + 1, x0 + (cx + 1) * w / Seite);
                double summe = 0;
                for (int y = ya; y < yb; y++)
                {
                    for (int x = xa; x < xb; x++)
                    {
                        summe += glyph.At(x, y) / 255.0;
                    }
                }
                raster[cy * Seite + cx] = summe / ((yb - ya) * (xb - xa));
            }
        }
        return raster;
    }
}
