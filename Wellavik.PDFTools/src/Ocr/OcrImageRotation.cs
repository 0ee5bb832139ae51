namespace Wellavik.PDFTools.Ocr;

/// <summary>Dreht ein Tintenbild um seine Mitte. Vielfache von 90 Grad drehen verlustfrei und tauschen Breite und
/// Hoehe; andere Winkel behalten die Groesse, was hinausfaellt, geht verloren, was hereinkommt, ist leer.</summary>
internal static class OcrImageRotation
{
    /// <summary>Dreht <paramref name="image"/> um <paramref name="grad"/> Grad im Uhrzeigersinn.</summary>
    public static OcrImage Rotate(OcrImage image, double grad)
    {
        double g = ((grad % 360) + 360) % 360;
        int w = image.Width, h = image.Height;
        if (g == 0)
        {
            return image;
        }
        if (g == 90 || g == 180 || g == 270)
        {
            bool quer = g != 180;
            int nw = quer ? h : w, nh = quer ? w : h;
            var ink = new byte[nw * nh];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    (int nx, int ny) = g switch
                    {
                        90 => (h - 1 - y, x),
                        180 => (w - 1 - x, h - 1 - y),
                        _ => (y, w - 1 - x),
                    };
                    ink[ny * nw + nx] = image.Ink[y * w + x];
                }
            }
            return new OcrImage(nw, nh, ink);
        }
        double rad = g * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
        double cx = (w - 1) / 2.0, cy = (h - 1) / 2.0;
        var gedreht = new byte[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Rueckwaerts: der Quellpunkt jedes Zielpunkts, zwischen den vier Nachbarn bilinear gemittelt
                double dx = x - cx, dy = y - cy;
                double sx = cx + dx * cos + dy * sin;
                double sy = cy - dx * sin + dy * cos;
                int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
                double fx = sx - x0, fy = sy - y0;
                double wert = (image.At(x0, y0) * (1 - fx) + image.At(x0 + 1, y0) * fx) * (1 - fy)
                    + (image.At(x0, y0 + 1) * (1 - fx) + image.At(x0 + 1, y0 + 1) * fx) * fy;
                gedreht[y * w + x] = (byte)Math.Round(wert);
            }
        }
        return new OcrImage(w, h, gedreht);
    }
}
