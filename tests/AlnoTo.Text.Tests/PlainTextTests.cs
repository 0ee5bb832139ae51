/*
 * Pins down the plain-text helpers with fixed strings whose offsets can be counted by hand. The
 * helpers covered are line-ending detection and normalising, line splitting and offset-to-location
 * lookup, search and replace, the file index that reads a large file in sections, and bracket
 * matching that ignores code spans. The index tests write a temporary file, build the index, query
 * it and delete the file in a finally block, so a failed assertion leaves nothing behind.
 */
using System.Text;
using AlnoTo.Text.PlainText;

namespace AlnoTo.Text.Tests;

public class PlainTextTests
{
    [Fact]
    public void LineEndingsAreCountedAndNormalised()
    {
        // The input holds two CR LF pairs, one lone LF and one lone CR, so CR LF is the majority
        // style and the mix is reported.
        var report = LineEndings.Detect("a\r\nb\nc\rd\r\n");

        Assert.Equal(new LineEndingReport(2, 1, 1, LineEndingStyle.Crlf, IsMixed: true), report);
        Assert.Equal("a\nb\nc\nd\n", LineEndings.Normalize("a\r\nb\nc\rd\r\n", LineEndingStyle.Lf));
        // LF followed by CR is two breaks, not a reversed pair, so each becomes its own CR LF.
        Assert.Equal("a\r\n\r\nb", LineEndings.Normalize("a\n\rb", LineEndingStyle.Crlf));
        Assert.True(LineEndings.TryParse(" Windows ", out var style));
        Assert.Equal(LineEndingStyle.Crlf, style);
        Assert.False(LineEndings.TryParse("nl", out _));
    }

    [Fact]
    public void TextLinesSplitAndLocateAcrossEveryLineEnd()
    {
        const string text = "one\r\ntwo\nthree\rfour";

        Assert.Equal(["one", "two", "three", "four"], TextLines.Split(text));
        // A trailing break yields an empty last line.
        Assert.Equal(["a", ""], TextLines.Split("a\n"));
        Assert.Equal(9, TextLines.StartOfLine(text, 3));
        Assert.Equal((3, 2), TextLines.LocationOf(text, 10));
        Assert.Equal((1, 1), TextLines.LocationOf(text, -5));
    }

    [Fact]
    public void SearchFindsWithLineAndColumnAndReplacesWithoutOverlap()
    {
        var matches = TextSearch.FindAll("Cat cat\r\ncatalog cat", "cat", new TextSearchOptions(IgnoreCase: true, WholeWord: true));

        Assert.Equal([new TextMatch(0, 3, 1, 1), new TextMatch(4, 3, 1, 5), new TextMatch(17, 3, 2, 9)], matches);
        // Matches are taken left to right without reusing consumed characters: in "aaaaa" the hits
        // at 0 and 2 become "bb" and the last "a" stays.
        Assert.Equal(new TextReplaceResult("bba", 2), TextSearch.ReplaceAll("aaaaa", "aa", "b", TextSearchOptions.Default));
        Assert.Equal(new TextReplaceResult("x", 0), TextSearch.ReplaceAll("x", "y", "z", TextSearchOptions.Default));
    }

    /// <summary>
    /// Section size 1 puts every byte in its own section, so the byte order mark and each CR LF
    /// pair straddle borders; 64 KiB reads the whole file at once.
    /// </summary>
    [Theory]
    [InlineData(1)]
    [InlineData(4)]
    [InlineData(64 * 1024)]
    public void LargeFileIndexReadsLinesAndSearchesAtAnySectionSize(int sectionSize)
    {
        var path = Path.GetTempFileName();
        try
        {
            // A CR LF pair may fall across a section border; it must still count as one break.
            File.WriteAllText(path, "erste\r\nzweite Zeile\rdritte\nvierte zeile", new UTF8Encoding(true));

            var index = LargeTextFile.BuildIndex(path, sectionSizeBytes: sectionSize);
            var matches = LargeTextFile.Search(index, "zeile", new TextSearchOptions(IgnoreCase: true, WholeWord: false), sectionSize, overlapLines: 1);

            Assert.Equal(TextEncodingKind.Utf8, index.Encoding);
            Assert.Equal(4, index.LineCount);
            Assert.Equal("zweite Zeile", LargeTextFile.GetLine(index, 2));
            Assert.Equal(["dritte", "vierte zeile"], LargeTextFile.GetLines(index, 3, 10));
            // A count far past the end, even int.MaxValue, still returns just the lines that
            // exist.
            Assert.Equal(["dritte", "vierte zeile"], LargeTextFile.GetLines(index, 3, int.MaxValue));
            Assert.Equal([new LargeTextMatch(2, 8, 5), new LargeTextMatch(4, 8, 5)], matches);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void LargeFileIndexHandlesUtf16()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "ä\r\nö\nü", new UnicodeEncoding(bigEndian: true, byteOrderMark: true));

            // A section size of 3 splits the two-byte UTF-16 code units across sections.
            var index = LargeTextFile.BuildIndex(path, sectionSizeBytes: 3);

            Assert.Equal(TextEncodingKind.Utf16Be, index.Encoding);
            Assert.Equal(["ä", "ö", "ü"], LargeTextFile.GetLines(index, 1, 3));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void BracketMatcherSkipsBracketsInsideCode()
    {
        // Brackets sit at 0, 3, 5, 12, 14 and 15; the ")" at 9 lies between the backticks at 7 and
        // 10.
        const string text = "(a [b] `c)` (d))";

        Assert.Equal(new BracketPair(0, 15), BracketMatcher.FindMatch(text, 0, SyntaxLanguage.Markdown));
        // Starting on the closing "]" at 5 searches backwards to its opener at 3.
        Assert.Equal(new BracketPair(3, 5), BracketMatcher.FindMatch(text, 5, SyntaxLanguage.Markdown));
        // A bracket inside a code span has no pair, and neither has an unclosed one.
        Assert.Null(BracketMatcher.FindMatch(text, 9, SyntaxLanguage.Markdown));
        Assert.Null(BracketMatcher.FindMatch("(a", 0, SyntaxLanguage.Markdown));
    }
}
