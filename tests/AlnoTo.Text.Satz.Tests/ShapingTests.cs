using AlnoTo.Text;
using AlnoTo.Text.Satz;
using FontShaping2;

namespace AlnoTo.Text.Satz.Tests;

// Every job that shapes with a font needs AlnoTo.Fonts.TrueTypeFont.Parse, whose table tags sit in
// 028's hidden message table, and the bidi and Indic jobs need 012's hidden BidiClassTable and
// IndicCategory data. The tests below cover what runs without them: the UAX 9 L2 run reordering,
// the Arabic joining forms and the argument checks in front of the blocked paths.
public class ShapingTests
{
    [Theory]
    [InlineData(new int[0], new int[0])]
    [InlineData(new[] { 0, 0, 2 }, new[] { 0, 1, 2 })]           // no odd level: order kept
    [InlineData(new[] { 1 }, new[] { 0 })]
    [InlineData(new[] { 0, 1, 1, 0 }, new[] { 0, 2, 1, 3 })]
    [InlineData(new[] { 0, 1, 2, 1, 0 }, new[] { 0, 3, 2, 1, 4 })]  // level 2 inside level 1 stays LTR
    [InlineData(new[] { 1, 2, 2, 1 }, new[] { 3, 1, 2, 0 })]
    public void ReorderRuns_ReversesRunsFromHighestLevelDownToLowestOddLevel(int[] levels, int[] expected)
    {
        Assert.Equal(expected, TextShaper.ReorderRuns(levels));
    }

    [Theory]
    // beh seen meem: dual joining letters join on both inner sides
    [InlineData("\u0628\u0633\u0645", new[] { JoiningForm.Initial, JoiningForm.Medial, JoiningForm.Final })]
    // dal alef reh: right joining letters never join the letter after them
    [InlineData("\u062F\u0627\u0631", new[] { JoiningForm.Isolated, JoiningForm.Isolated, JoiningForm.Isolated })]
    // beh alef: the alef joins the beh before it
    [InlineData("\u0628\u0627", new[] { JoiningForm.Initial, JoiningForm.Final })]
    // beh fatha beh: the transparent mark is skipped and gets no form
    [InlineData("\u0628\u064E\u0628", new[] { JoiningForm.Initial, JoiningForm.None, JoiningForm.Final })]
    // beh space beh: a non-joining character breaks the join
    [InlineData("\u0628 \u0628", new[] { JoiningForm.Isolated, JoiningForm.None, JoiningForm.Isolated })]
    public void ArabicJoiner_GivesFormsFromJoiningTypes(string text, JoiningForm[] expected)
    {
        int[] codepoints = text.EnumerateRunes().Select(r => r.Value).ToArray();
        Assert.Equal(expected, ArabicJoiner.Join(codepoints));
    }

    [Fact]
    public void ResolveParagraphBaseDirection_EmptyIsLeftToRightAndNullThrows()
    {
        Assert.Equal(TextShaper.LeftToRightBase, TextShaper.ResolveParagraphBaseDirection([]));
        Assert.Throws<ArgumentNullException>(() => TextShaper.ResolveParagraphBaseDirection(null!));
    }

    [Fact]
    public void Entries_RejectNullFontBeforeShaping()
    {
        // The font is checked even for empty text, before any table is read.
        Assert.Throws<ArgumentNullException>("font", () => TextShaper.ShapeVisual([], null!, TextShaper.AutoBase, true));
        Assert.Throws<ArgumentNullException>("codepoints", () => TextShaper.ShapeVisual(null!, null!, TextShaper.AutoBase, true));
        Assert.Throws<ArgumentNullException>("font", () => FontShaping.Shape(null!, "a"));
        Assert.Throws<ArgumentNullException>("font", () => GsubFunktionen.HasGsub(null!));
        Assert.Throws<ArgumentNullException>("font", () => GsubFunktionen.ApplyGsubFeatures(null!, [1], ["liga"]));
        Assert.Throws<ArgumentNullException>("glyphIds", () => GsubFunktionen.ApplyGsubFeatures(null!, null!, ["liga"]));
    }
}
