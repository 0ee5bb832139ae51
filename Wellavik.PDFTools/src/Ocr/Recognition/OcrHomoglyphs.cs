using System.Text;

namespace Wellavik.PDFTools.Ocr.Recognition;

/// <summary>Fuehrt gleich aussehende Schreibweisen eines Zeichens auf eine zurueck (Unicode-Kompatibilitaetszerlegung
/// mit Zusammensetzung, NFKC, aus der Laufzeit): Vollbreitenformen, Ligaturen und Kompatibilitaetszeichen werden zu
/// ihren gewoehnlichen Zeichen.</summary>
internal static class OcrHomoglyphs
{
    public static string Unify(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text.IsNormalized(NormalizationForm.FormKC) ? text : text.Normalize(NormalizationForm.FormKC);
    }
}
