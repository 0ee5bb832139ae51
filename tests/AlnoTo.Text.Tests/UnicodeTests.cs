/*
 * Checks the Unicode helpers: script itemizing over code-point arrays, the Arabic joining-type
 * lookup, and Levenshtein distance with the ranked suggestion list built on it.
 */
namespace AlnoTo.Text.Tests;

public class UnicodeTests
{
    /// <summary>
    /// Runes turn the string into code points, so itemizer offsets count code points rather than
    /// UTF-16 units.
    /// </summary>
    private static int[] Cps(string text) => [.. text.EnumerateRunes().Select(r => r.Value)];

    [Fact]
    public void ItemizerSplitsScriptsAndAttachesCommonCharactersAndBrackets()
    {
        var runs = ScriptItemizer.Itemize(Cps("(мир) Hi שלום"));

        // Of the 13 code points, the brackets and the space after ")" join the Cyrillic run (0 to
        // 6), the space after "Hi" joins Latin, and the Hebrew word takes the last four.
        Assert.Equal(
            [new ScriptRun(0, 6, Script.Cyrillic), new ScriptRun(6, 3, Script.Latin), new ScriptRun(9, 4, Script.Hebrew)],
            runs);
    }

    [Theory]
    [InlineData(0x0628, JoiningType.DualJoining)]     // ARABIC LETTER BEH
    [InlineData(0x0627, JoiningType.RightJoining)]    // ARABIC LETTER ALEF
    [InlineData(0x200D, JoiningType.JoinCausing)]     // ZERO WIDTH JOINER
    [InlineData(0x064E, JoiningType.Transparent)]     // ARABIC FATHA
    [InlineData(0x0041, JoiningType.NonJoining)]
    [InlineData(0x110000, JoiningType.NonJoining)]
    public void JoiningTypeTableGivesTheArabicShapingClass(int codepoint, JoiningType expected)
    {
        // 0x110000 lies past the last Unicode code point and still falls back to non-joining.
        Assert.Equal(expected, JoiningTypeTable.Of(codepoint));
    }

    [Fact]
    public void LevenshteinCountsEditsAndSuggestionsSortByDistanceThenOrdinal()
    {
        Assert.Equal(3, TextAbstand.Levenshtein("kitten", "sitting"));
        Assert.Equal(4, TextAbstand.Levenshtein("", "abcd"));

        var suggestions = TextAbstand.Aehnlichste("Haus", ["Hausen", "Maus", "Baum", "Haus", "Hase", "Zebra"], grenze: 2);

        // Hausen, Hase and Baum are all two edits away; only Baum, first of them in ordinal order,
        // follows Haus (0) and Maus (1), so the expected list stops at three.
        Assert.Equal(["Haus", "Maus", "Baum"], suggestions);
        Assert.Empty(TextAbstand.Aehnlichste("Haus", ["Zebra"], grenze: 2));
    }
}
