using System.Text;
using AlnoTo.Text.Normalisierung;

namespace AlnoTo.Text.Tests;

public class NormalformTests
{
    [Theory]
    // decomposed e + acute composes
    [InlineData("e\u0301", "\u00E9", "e\u0301")]
    // marks are put in canonical order: dot below (220) before ring (230), then A + dot below composes
    [InlineData("A\u030A\u0323", "\u1EA0\u030A", "A\u0323\u030A")]
    // Hangul LV + T composes arithmetically
    [InlineData("\u1100\u1161\u11A8", "\uAC01", "\u1100\u1161\u11A8")]
    // singleton: ANGSTROM SIGN becomes A with ring
    [InlineData("\u212B", "\u00C5", "A\u030A")]
    // composition exclusion: DEVANAGARI QA stays decomposed in NFC
    [InlineData("\u0958", "\u0915\u093C", "\u0915\u093C")]
    // non-starter decomposition: COMBINING GREEK DIALYTIKA TONOS never recomposes
    [InlineData("\u0344", "\u0308\u0301", "\u0308\u0301")]
    // a blocked mark: the grave cannot reach the starter over the second acute of equal class
    [InlineData("a\u0301\u0300", "\u00E1\u0300", "a\u0301\u0300")]
    // outside the BMP: KAITHI LETTER DDDHA composes, MUSICAL SYMBOL HALF NOTE is excluded
    [InlineData("\U00011099\U000110BA", "\U0001109A", "\U00011099\U000110BA")]
    [InlineData("\U0001D15E", "\U0001D157\U0001D165", "\U0001D157\U0001D165")]
    public void NfcAndNfdFollowTheStandard(string text, string nfc, string nfd)
    {
        Assert.Equal(nfc, Normalform.Nfc(text));
        Assert.Equal(nfd, Normalform.Nfd(text));
    }

    [Fact]
    public void EveryBmpCharacterNormalisesAsTheRuntimeDoes()
    {
        for (var cp = 0; cp <= 0xFFFF; cp++)
        {
            // Surrogates and noncharacters are refused by the runtime.
            if (cp is >= 0xD800 and <= 0xDFFF or >= 0xFDD0 and <= 0xFDEF or >= 0xFFFE) continue;
            var text = "a" + char.ConvertFromUtf32(cp);
            Assert.True(text.Normalize(NormalizationForm.FormD) == Normalform.Nfd(text), $"NFD U+{cp:X4}");
            Assert.True(text.Normalize(NormalizationForm.FormC) == Normalform.Nfc(text), $"NFC U+{cp:X4}");
        }
    }
}
