namespace Wellavik.PDFTools.Ocr;

/// <summary>
/// Liest eine Glyphe, die das Modell verwirft oder die breit ist, versuchsweise als zwei beruehrende: geteilt wird an
/// der Spalte mit der wenigsten Tinte im mittleren Drittel; die Teilung gilt, wenn beide Haelften erkannt werden und
/// ihr groesserer Abstand kleiner ist als der der ganzen Glyphe.
/// </summary>
internal static class OcrTouchingSplit
{
    public static IEnumerable<(OcrBox Box, OcrMatch Match)> Recognize(OcrImage image, OcrBox box, int reference,
        int inkThreshold, Func<OcrBox, OcrMatch> classify)
    {
        var ganz = classify(box);
        bool breit = reference > 0 && box.Width >= 0.8 * reference;
        if ((ganz.HasMatch && !breit) || box.Width < 4)
        {
            return [(box, ganz)];
        }
        int besteSpalte = -1, wenigste = int.MaxValue;
        for (int x = box.X + box.Width / 3; x <= box.X + 2 * box.Width / 3; x++)
        {
            int tinte = 0;
            for (int y = box.Y; y < box.Bottom; y++)
            {
                if (image.At(x, y) >= inkThreshold)
                {
                    tinte++;
                }
            }
            if (tinte < wenigste)
            {
                wenigste = tinte;
                besteSpalte = x;
            }
        }
        var links = new OcrBox(box.X, box.Y, besteSpalte - box.X, box.Height);
        var rechts = new OcrBox(besteSpalte, box.Y, box.Right - besteSpalte, box.Height);
        var a = classify(links);
        var b = classify(rechts);
        if (a.HasMatch && b.HasMatch && (!ganz.HasMatch || Math.Max(a.Distance, b.Distance) < ganz.Distance))
        {
            return [(links, a), (rechts, b)];
        }
        return [(box, ganz)];
    }
}
