/*
 * Parses small HTML snippets and checks the resulting node tree, decoded character references,
 * raw-text handling, parse findings, limits, SVG serialisation, MathML-to-LaTeX translation and
 * inline fragment reading. Most cases go through Parse, which passes HtmlParser default limits and
 * a fresh finding collector unless the case supplies its own, and then pick an element with First.
 * Finding assertions read the same collector instance that was handed to the parser, so a case
 * must create it before parsing to inspect it afterwards.
 */
using AlnoTo.Html;
using AlnoTo.Html.Css;

namespace AlnoTo.Html.Tests;

public class HtmlTests
{
    private static HtmlNode Parse(string markup, HtmlFindingCollector? findings = null, HtmlLimits? limits = null) =>
        HtmlParser.Parse(markup, limits ?? HtmlLimits.Default, findings ?? new HtmlFindingCollector());

    /// <summary>
    /// Enumerable.First throws InvalidOperationException when no element of that name is found,
    /// which fails the case instead of returning null.
    /// </summary>
    private static HtmlNode First(HtmlNode root, string name) =>
        root.Descendants().First(n => n.Kind == HtmlNodeKind.Element && n.Name == name);

    [Fact]
    public void ParseBuildsTreeWithImplicitGlobalsAndDecodedText()
    {
        HtmlNode root = Parse("<title>A &amp; B</title><p class='x y'>Caf&eacute; <b>fett</b></p>");

        // The markup has no html, head or body tags, so the single root child and its two children
        // show that the parser inserted all three itself.
        HtmlNode html = Assert.Single(root.Children);
        Assert.Equal(new[] { "head", "body" }, html.Children.Select(c => c.Name));
        Assert.Equal("A & B", First(root, "title").CollectTextRaw());
        HtmlNode p = First(root, "p");
        Assert.Equal("body", p.Parent!.Name);
        Assert.Equal(new[] { "x", "y" }, p.Classes);
        Assert.Equal("Café fett", p.CollectText());
    }

    /// <summary>
    /// Each pair is raw text and its expected decoding: zero, a surrogate and a code point above
    /// 0x10FFFF become U+FFFD, 0x80 and 150 map to Windows-1252 characters, "&amp;notit;" matches
    /// the legacy name "not" without a semicolon, unknown or empty references stay literal, and
    /// names are case-sensitive, so "&amp;Gt;" differs from "&amp;gt;".
    /// </summary>
    [Theory]
    [InlineData("&lt;&gt;&quot;", "<>\"")]
    [InlineData("&#233;&#xE9;&#XE9", "ééé")]
    [InlineData("&#0;&#xD800;&#x110000;", "\uFFFD\uFFFD\uFFFD")]
    [InlineData("&#x80;&#150;", "€–")]
    [InlineData("&notit; &notin;", "¬it; ∉")]
    [InlineData("a & b &unknown; &#; &#x;", "a & b &unknown; &#; &#x;")]
    [InlineData("&Gt;&gt;", "≫>")]
    public void CharacterReferencesInText(string source, string expected)
    {
        Assert.Equal(expected, First(Parse("<p>" + source + "</p>"), "p").CollectTextRaw());
    }

    /// <summary>
    /// In attribute values a legacy name without a semicolon stays literal before "=" or an
    /// alphanumeric, as in "&amp;copy=2" and "&amp;copyx", but decodes before a space or at the end
    /// of the value, as in "&amp;copy &amp;amp".
    /// </summary>
    [Theory]
    [InlineData("?a=1&copy=2", "?a=1&copy=2")]
    [InlineData("?a=1&copyx", "?a=1&copyx")]
    [InlineData("?a=1&copy;=2", "?a=1©=2")]
    [InlineData("&copy &amp", "© &")]
    public void AttributeValuesKeepLegacyNamesBeforeEqualsOrAlphanumerics(string source, string expected)
    {
        Assert.Equal(expected, First(Parse("<a href=\"" + source + "\">l</a>"), "a").Attribute("href"));
    }

    [Fact]
    public void RawTextElementsKeepMarkupAndReferences()
    {
        // Script content keeps "<b" and "&amp;" as text, while textarea decodes references yet
        // builds no elements, so "&lt;b&gt;" becomes the literal text "<b>".
        HtmlNode root = Parse("<script>if (a<b && c) x = '&amp;';</script><textarea>&lt;b&gt;</textarea>");
        Assert.Equal("if (a<b && c) x = '&amp;';", First(root, "script").CollectTextRaw());
        Assert.Equal("<b>", First(root, "textarea").CollectTextRaw());
        Assert.DoesNotContain(First(root, "textarea").Children, c => c.Kind == HtmlNodeKind.Element);
    }

    [Fact]
    public void FindingsReportMisnestingAndFosterParenting()
    {
        var findings = new HtmlFindingCollector();
        // The first and last div each close while a span inside them is still open, giving two
        // misnesting reports, and the div placed directly in a table row is foster-parented out of
        // the table.
        HtmlNode root = Parse("<div><span>x</div><table><tr><div>d</div><td>c</td></tr></table><div><span>y</div>", findings);

        // ToDictionary throws on a repeated key, so this also checks that the collector keeps one
        // finding per code and counts repeats in Count.
        var byCode = findings.Findings().ToDictionary(f => f.Code);
        Assert.Equal(2, byCode[HtmlFindingCodes.MisnestedMarkup].Count);
        Assert.Equal(1, byCode[HtmlFindingCodes.FosterParented].Count);
        Assert.All(findings.Findings(), f => Assert.Equal(HtmlFindingSeverity.Info, f.Severity));
        // The foster-parented div stands before the table, not inside it.
        HtmlNode table = First(root, "table");
        HtmlNode body = table.Parent!;
        Assert.Equal("div", body.Children[body.IndexOfChild(table) - 1].Name);
    }

    [Fact]
    public void AdoptionReportsMisnestingAndClosesDeepFormatting()
    {
        var findings = new HtmlFindingCollector();
        // b is closed while i, u, s, em and p are still open inside it; the empty text expected
        // for b shows that the p holding "x" ends up outside b.
        HtmlNode root = Parse("<b><i><u><s><em><p>x</b></p></em></s></u>y", findings);

        Assert.Contains(findings.Findings(), f => f.Code == HtmlFindingCodes.MisnestedMarkup);
        Assert.Equal("", First(root, "b").CollectText());
    }

    [Fact]
    public void ContentAfterBodyEndStaysInBody()
    {
        HtmlNode root = Parse("<p>a</p></body></html><script>x</script>");

        Assert.Equal("body", First(root, "script").Parent!.Name);
    }

    [Fact]
    public void LimitsCutTheDocumentAndReportIt()
    {
        var findings = new HtmlFindingCollector();
        HtmlNode root = Parse("<p>1</p><p>2</p><p>3</p><p>4</p>", findings, new HtmlLimits { MaxElements = 5 });

        // html, head and body count, so only two paragraphs fit.
        Assert.Equal(2, root.Descendants().Count(n => n.Name == "p"));
        HtmlFinding finding = Assert.Single(findings.Findings());
        Assert.Equal((HtmlFindingSeverity.Warning, HtmlFindingCodes.LimitReached), (finding.Severity, finding.Code));

        var cut = new HtmlFindingCollector();
        // MaxCharacters 6 covers only "<p>abc" of the input, so the paragraph keeps three letters
        // and the cut is reported as a single finding.
        Assert.Equal("abc", First(Parse("<p>abcdef</p>", cut, new HtmlLimits { MaxCharacters = 6 }), "p").CollectText());
        Assert.Equal(HtmlFindingCodes.LimitReached, Assert.Single(cut.Findings()).Code);
    }

    [Fact]
    public void FindingCollectorMergesByCodeAndRaisesSeverity()
    {
        var findings = new HtmlFindingCollector();
        // Both calls share code "C" and source "s1": the merged finding takes the higher severity
        // Missing, keeps the first message and appends the count.
        findings.Add(HtmlFindingSeverity.Info, "C", "first", "s1");
        findings.Add(HtmlFindingSeverity.Missing, "C", "second", "s1");
        findings.AddResource(HtmlResourceKind.Image, "a.png", HtmlMissingReason.NotFound);
        // The second report for the same path keeps the first reason, NotFound; resource reports
        // land in MissingResources and not in Findings, which therefore holds one entry.
        findings.AddResource(HtmlResourceKind.Image, "a.png", HtmlMissingReason.TooLarge);

        HtmlFinding finding = Assert.Single(findings.Findings());
        Assert.Equal(HtmlFindingSeverity.Missing, finding.Severity);
        Assert.Equal(2, finding.Count);
        Assert.StartsWith("first", finding.Message);
        Assert.Contains("(insgesamt 2x)", finding.Message);
        Assert.Equal(HtmlMissingReason.NotFound, Assert.Single(findings.MissingResources).Reason);
    }

    [Fact]
    public void InlineSvgIsSerializedWithSvgCase()
    {
        HtmlNode svg = First(Parse("<svg viewbox='0 0 4 4'><lineargradient id=g></lineargradient><circle r=\"1<2\"/></svg>"), "svg");

        // The serialiser adds the SVG namespace, restores mixed case for lowercased names such as
        // viewBox and linearGradient, writes empty elements self-closing and escapes "<" in
        // attribute values.
        Assert.Equal("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 4 4\"><linearGradient id=\"g\"/><circle r=\"1&lt;2\"/></svg>",
            HtmlSvgSerializer.Serialize(svg));
    }

    /// <summary>
    /// Each operand is wrapped in braces with single spaces inside, and mroot places its second
    /// child in the index brackets.
    /// </summary>
    [Theory]
    [InlineData("<mfrac><mi>a</mi><msqrt><mn>2</mn></msqrt></mfrac>", "\\frac{ a }{\\sqrt{ 2 }}")]
    [InlineData("<msup><mi>x</mi><mn>2</mn></msup>", "{ x }^{ 2 }")]
    [InlineData("<mroot><mn>8</mn><mn>3</mn></mroot>", "\\sqrt[ 3 ]{ 8 }")]
    public void MathMlBecomesLatex(string inner, string expected)
    {
        Assert.Equal(expected, MathMlToLatex.Translate(First(Parse("<math>" + inner + "</math>"), "math")));
    }

    [Fact]
    public void InlineFragmentsCarryBlockKindAndRunFormats()
    {
        IReadOnlyList<HtmlFragmentParagraph> paragraphs =
            HtmlInlineFragment.Read("<p>a <b>b <i>c</i></b> <u>d</u></p><h2>T</h2><ol><li>one</li></ol><ul><li>two</li></ul>");

        Assert.Equal(new[] { HtmlFragmentBlockKind.Paragraph, HtmlFragmentBlockKind.Heading2, HtmlFragmentBlockKind.NumberedItem, HtmlFragmentBlockKind.BulletItem },
            paragraphs.Select(p => p.Kind));
        Assert.Equal("a b c d", paragraphs[0].Text);
        // Run "c" lies inside both b and i, so it carries the bold of the outer element as well as
        // its own italic.
        HtmlFragmentRun c = paragraphs[0].Runs.Single(r => r.Text == "c");
        Assert.True(c.Bold && c.Italic && !c.Underline);
        Assert.True(paragraphs[0].Runs.Single(r => r.Text == "d").Underline);
    }
}
