/*
 * Trains a recognition model on glyphs of an installed Type 1 font and checks that it reads a line
 * it never saw.
 */
using AlnoTo.Fonts;
using Wellavik.PDFTools.Ocr;
using Wellavik.PDFTools.Ocr.Sequence;

namespace Wellavik.PDFTools.Tests;

public class OcrTests
{
    [Fact]
    public void ModelHarvestedFromTheFontsLettersReadsAnUnseenLine()
    {
        var schrift = Type1FontProgram.TryParse(File.ReadAllBytes("/usr/share/fonts/type1/urw-base35/NimbusSans-Regular.t1"), null, null)!;
        // The letters are rendered spaced at size 24, and the label string lists them in the same
        // order.
        var modell = OcrModel.Harvest(LineRasterizer.Render(schrift, "a b c d e f g h i j k l m n o p q r s t u v w x y z", 24), "abcdefghijklmnopqrstuvwxyz");

        Assert.Equal("jumps over a lazy dog", OcrRecognizer.Recognize(LineRasterizer.Render(schrift, "jumps over a lazy dog", 24), modell).ToString());
    }
}
