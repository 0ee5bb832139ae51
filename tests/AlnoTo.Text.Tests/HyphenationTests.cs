using System.Text;
using AlnoTo.Text.Hyphenation;

namespace AlnoTo.Text.Tests;

public class HyphenationTests
{
    [Theory]
    [InlineData("de-DE", "Silbentrennung und Donaudampfschifffahrt", "Sil-ben-tren-nung und Do-nau-dampf-schiff-fahrt")]
    [InlineData("english", "hyphenation algorithm", "hy-phen-ation al-go-rithm")]
    [InlineData("fr_FR", "dictionnaire informatique", "dic-tion-naire in-for-ma-tique")]
    public void BundledPatternsHyphenateEachShippedLanguage(string language, string text, string expected)
    {
        var hyphenator = HyphenationResolver.Resolve(new HyphenationSetting(Enabled: true, Language: language));

        Assert.NotNull(hyphenator);
        Assert.Equal(expected, hyphenator.HyphenateText(text, '-'));
    }

    [Fact]
    public void ResolverHonoursSwitchLanguageAndDocumentFallback()
    {
        var document = Hyphenator.FromPatternLines(["1b"]);

        Assert.Null(HyphenationResolver.Resolve(new HyphenationSetting(Enabled: false, Language: "de")));
        Assert.Null(HyphenationResolver.Resolve(new HyphenationSetting(Language: "it")));
        Assert.Same(document, HyphenationResolver.Resolve(HyphenationSetting.Inherit, document));
        // The document names German and the node only switches hyphenation on: German patterns win.
        Assert.Same(BundledHyphenationPatterns.ForLanguage("de"),
            HyphenationResolver.Resolve(enabled: true, language: null, document, documentLanguage: "de"));
    }

    [Fact]
    public void HunspellDicIsDecodedWithTheCharsetOfItsFirstLine()
    {
        // Latin-1 header: the 0xFC byte must become 'ü', so the pattern "ü1b" matches.
        var bytes = Encoding.Latin1.GetBytes("ISO8859-1\nLEFTHYPHENMIN 1\nü1b\n");

        var hyphenator = Hyphenator.FromHunspellDic(bytes);

        Assert.Equal([2], hyphenator.Positions("Süben"));
        // A UTF-16 file with byte order mark names its own encoding in UTF-16.
        Assert.Equal([2], Hyphenator.FromHunspellDic([.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes("UTF-16\nLEFTHYPHENMIN 1\nü1b\n")]).Positions("Süben"));
        Assert.Throws<NotSupportedException>(() => Hyphenator.FromHunspellDic(Encoding.ASCII.GetBytes("KOI8-R\na1b\n")));
    }

    [Fact]
    public void PatternsMergeByHighestValueAndKeepTheWordEdges()
    {
        // "1ba" allows a break before every "ba" and "2bac" forbids it before "bac": odd values
        // break, even values forbid, and the highest value per gap wins.
        var hyphenator = Hyphenator.FromPatternLines(["% comment", "1ba", "2bac", ".a1b", "x/y=z"], leftMin: 1, rightMin: 1);

        Assert.Equal([1, 3], hyphenator.Positions("ababa"));
        Assert.Equal([1], hyphenator.Positions("ababac"));
        Assert.Equal("a\u00ADba", hyphenator.Hyphenate("aba"));
        // A word already holding a soft hyphen is passed through unchanged.
        Assert.Equal("ab-aba, a-ba", hyphenator.HyphenateText("ab-aba, aba", '-'));
    }

    [Fact]
    public void LeftAndRightMinimumKeepShortSyllablesWhole()
    {
        var hyphenator = Hyphenator.FromPatternLines(["1b"], leftMin: 2, rightMin: 2);

        Assert.Equal([3, 5], hyphenator.Positions("abababa"));
        Assert.Empty(hyphenator.Positions("aba"));
    }
}
