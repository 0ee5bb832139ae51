/*
 * Checks the CSS layer. CssParser builds stylesheets filtered by medium and viewport width, and
 * CascadeFor orders the declarations that match a node. Helper parsers resolve lengths, angles,
 * colours, easings and media queries. CssEinbetter runs the whole path: it parses the markup and
 * its style element, then writes each element's cascade into its style attribute.
 */
using AlnoTo.Html;
using AlnoTo.Html.Css;

namespace AlnoTo.Html.Tests;

public class CssTests
{
    /// <summary>
    /// Parses markup with default limits, collecting findings in a fresh collector.
    /// </summary>
    private static HtmlNode Parse(string markup) => HtmlParser.Parse(markup, HtmlLimits.Default, new HtmlFindingCollector());

    private static HtmlNode ById(HtmlNode root, string id) => root.Descendants().First(n => n.Attribute("id") == id);

    /// <summary>
    /// The last normal declaration of a property is the one that wins the cascade.
    /// </summary>
    private static string Normal(CssCascade cascade, string property) => cascade.Normal.Last(d => d.Property == property).Value;

    [Fact]
    public void ParseReadsRulesMediaAndKeyframes()
    {
        const string css = "p { color: red; margin: 0 !important }\n"
            + "@media (max-width: 500px) { p { color: green } }\n"
            + "@media print { p { color: black } }\n"
            + "@keyframes spin { from { opacity: 0 } 50% { opacity: .5 } to { opacity: 1 } }";

        // At 800 px only the unconditional rule applies, and the print block never does. At 400 px
        // the max-width block adds a second rule.
        CssStylesheet wide = CssParser.Parse(css, CssLimits.Default, "screen", 800);
        CssStylesheet narrow = CssParser.Parse(css, CssLimits.Default, "screen", 400);

        CssRule rule = Assert.Single(wide.Rules);
        Assert.Equal(new[] { ("color", "red", false), ("margin", "0", true) },
            rule.Declarations.Select(d => (d.Property, d.Value, d.IsImportant)));
        Assert.Equal(2, narrow.Rules.Count);
        // from and to become offsets 0 and 1, and 50% becomes 0.5.
        Assert.Equal(new[] { 0, 0.5, 1 }, wide.Keyframes["spin"].Keyframes.Select(k => k.Offset));
        Assert.Equal("opacity", wide.Keyframes["spin"].Keyframes[1].Declarations.Single().Property);
    }

    [Fact]
    public void ParseLeavesStartingStyleInsideMedia()
    {
        // The starting-style block inside the matching print block goes to StartingRules, not
        // Rules.
        CssStylesheet sheet = CssParser.Parse("@media print { @starting-style { p { color: red } } } b { color: blue } i { color: green }", CssLimits.Default, "print");

        Assert.Single(sheet.StartingRules);
        Assert.Equal(2, sheet.Rules.Count);
        Assert.Empty(sheet.UnsupportedSelectors);
    }

    [Fact]
    public void ParseKeepsUnsupportedSelectorsAndHonoursLimits()
    {
        // MaxRules of 1 keeps a single rule, and the :hover selector is recorded as unsupported.
        CssStylesheet sheet = CssParser.Parse("a:hover { color: red } b { x: 1 } i { y: 2 }", new CssLimits { MaxRules = 1 });

        Assert.Contains(sheet.UnsupportedSelectors, s => s.Contains("hover"));
        Assert.Single(sheet.Rules);
        // Empty declarations are skipped, and blanks around property names are trimmed.
        Assert.Equal(new[] { "a", "b" }, CssParser.ParseInlineDeclarations("a: 1; ; b : 2 ;", CssLimits.Default).Select(d => d.Property));
    }

    [Fact]
    public void CascadeOrdersBySpecificityThenSourceAndSplitsImportant()
    {
        HtmlNode root = Parse("<div id='box' class='c'><p id='p1' class='note'>x</p><p id='p2'>y</p><p id='p3'>z</p></div>");
        // p1 matches #box > .note (one id, one class), p.note and both plain p rules, so blue wins
        // on specificity. p2 only has the plain rules, so the later black wins by source order.
        // nth-child(2n+1) matches the first and third p, and p + p matches the second and third.
        CssStylesheet sheet = CssParser.Parse(
            "#box > .note { color: blue } p.note { color: red } p { color: gray; font-weight: bold !important }"
            + " p { color: black } p:nth-child(2n+1) { margin: 1px } div p + p { padding: 2px }",
            CssLimits.Default);

        CssCascade p1 = sheet.CascadeFor(ById(root, "p1"));
        CssCascade p2 = sheet.CascadeFor(ById(root, "p2"));
        CssCascade p3 = sheet.CascadeFor(ById(root, "p3"));

        Assert.Equal("blue", Normal(p1, "color"));
        Assert.Equal("black", Normal(p2, "color"));
        // !important declarations are kept apart in Important.
        Assert.Equal("bold", Assert.Single(p1.Important).Value);
        Assert.Contains(p1.Normal, d => d.Property == "margin");
        Assert.DoesNotContain(p2.Normal, d => d.Property == "margin");
        Assert.Contains(p3.Normal, d => d.Property == "margin");
        Assert.DoesNotContain(p1.Normal, d => d.Property == "padding");
        Assert.Contains(p2.Normal, d => d.Property == "padding");
        // An empty stylesheet gives an empty cascade.
        Assert.True(CssStylesheet.Empty.CascadeFor(ById(root, "p1")).IsEmpty);
    }

    [Theory]
    [InlineData("color", true)]
    [InlineData("margin", false)]
    [InlineData("Color", false)]
    public void InheritancePolicy(string property, bool inherits)
    {
        // Property names are matched case-sensitively.
        Assert.Equal(inherits, CssInheritance.Inherits(property));
    }

    [Theory]
    [InlineData("12pt", 12)]
    [InlineData("16px", 12)]
    [InlineData("1in", 72)]
    [InlineData("2em", 20)]
    [InlineData("50%", 100)]
    [InlineData("calc(100% - 2em)", 180)]
    [InlineData("calc((10px + 6px) * 2)", 24)]
    [InlineData("max(1pt, 5pt)", 5)]
    [InlineData("clamp(20pt, 5pt, 10pt)", 20)]
    public void LengthsResolveToPoints(string value, double points)
    {
        // The context gives a 10 pt font size and a 200 pt percentage base. 16 px is 12 pt at 0.75
        // pt per px, 2em is 20, 50% is 100, and calc(100% - 2em) is 180. (10px + 6px) * 2 is 32
        // px, or 24 pt. clamp lets its minimum of 20 beat the smaller maximum of 10.
        var context = new CssLengthContext(10, 12, 200);
        Assert.True(CssLength.TryParse(value, in context, out double result));
        Assert.Equal(points, result, 6);
    }

    [Theory]
    [InlineData("")]
    [InlineData("abc")]
    [InlineData("calc(1px +)")]
    [InlineData("calc(1px / 0)")]
    public void InvalidLengthsAreRejected(string value)
    {
        var context = new CssLengthContext(10, 12, 200);
        // Empty text, unknown words, an incomplete calc and division by zero all fail.
        Assert.False(CssLength.TryParse(value, in context, out _));
    }

    [Theory]
    [InlineData("180deg", Math.PI)]
    [InlineData("0.25turn", Math.PI / 2)]
    [InlineData("200grad", Math.PI)]
    [InlineData("1rad", 1)]
    public void AnglesResolveToRadians(string value, double radians)
    {
        // 180deg and 200grad are both π, and a quarter turn is π/2.
        Assert.True(CssAngle.TryParse(value, out double result));
        Assert.Equal(radians, result, 9);
    }

    [Theory]
    [InlineData("#ff8000", 1, 128 / 255d, 0, 1)]
    [InlineData("#f008", 1, 0, 0, 0x88 / 255d)]
    [InlineData("rebeccapurple", 0.4, 0.2, 0.6, 1)]
    [InlineData("DarkGrey", 169 / 255d, 169 / 255d, 169 / 255d, 1)]
    [InlineData("rgba(255, 0, 0, 50%)", 1, 0, 0, 0.5)]
    [InlineData("rgb(0 100% 0)", 0, 1, 0, 1)]
    [InlineData("hsl(240 100% 50%)", 0, 0, 1, 1)]
    [InlineData("rgb(255 0 0 / 50%)", 1, 0, 0, 0.5)]
    [InlineData("hsla(240, 100%, 50%, 0.5)", 0, 0, 1, 0.5)]
    [InlineData("transparent", 0, 0, 0, 0)]
    public void ColoursParse(string value, double r, double g, double b, double alpha)
    {
        // A four-digit hex value carries alpha, names match regardless of case, and alpha may be a
        // percentage. hsl(240 100% 50%) is pure blue.
        Assert.True(CssColorSpaces.TryParse(value, out CssColor color));
        Assert.Equal(r, color.R, 6);
        Assert.Equal(g, color.G, 6);
        Assert.Equal(b, color.B, 6);
        Assert.Equal(alpha, color.Alpha, 6);
    }

    [Theory]
    [InlineData("")]
    [InlineData("#12")]
    [InlineData("#ggg")]
    [InlineData("notacolour")]
    [InlineData("Window")]
    [InlineData("rgb(1, 2)")]
    [InlineData("hsl(x 1% 1%)")]
    public void InvalidColoursAreRejected(string value)
    {
        // The system colour Window is rejected like an unknown name, and rgb needs three
        // components.
        Assert.False(CssColorSpaces.TryParse(value, out _));
    }

    [Fact]
    public void LegacyColoursMixInSrgb()
    {
        CssColorSpaces.TryParse("red", out CssColor red);
        CssColorSpaces.TryParse("blue", out CssColor blue);
        // Named colours interpolate per channel in sRGB, so halfway between red and blue is (0.5,
        // 0, 0.5).
        CssColor mid = CssColorSpaces.Interpolate(red, blue, 0.5);
        Assert.Equal((0.5, 0.0, 0.5), (mid.R, mid.G, mid.B));
    }

    [Theory]
    [InlineData("linear", 0.3, 0.3)]
    [InlineData("ease-in-out", 0.5, 0.5)]
    [InlineData("steps(4, end)", 0.3, 0.25)]
    [InlineData("steps(4, start)", 0.3, 0.5)]
    [InlineData("cubic-bezier(0, 0, 1, 1)", 0.7, 0.7)]
    [InlineData("linear(0, 1 50%, 1)", 0.25, 0.5)]
    public void EasingsEvaluate(string value, double progress, double expected)
    {
        // At 0.3, steps(4, end) drops to 0.25 and steps(4, start) jumps to 0.5. linear(0, 1 50%,
        // 1) reaches 1 at the halfway point, so 0.25 gives 0.5.
        Assert.True(CssEasing.TryParse(value, out CssEasing easing));
        Assert.Equal(expected, easing.Evaluate(progress), 3);
    }

    [Theory]
    [InlineData("steps(0)")]
    [InlineData("cubic-bezier(2, 0, 1, 1)")]
    [InlineData("bounce")]
    public void InvalidEasingsAreRejected(string value)
    {
        // Zero steps, an x control of 2 outside 0 to 1, and an unknown keyword all fail.
        Assert.False(CssEasing.TryParse(value, out _));
    }

    [Theory]
    [InlineData("print", "print", null, CssMediaResult.Matches)]
    [InlineData("print", "screen", null, CssMediaResult.DoesNotMatch)]
    [InlineData("screen and (min-width: 600px)", "screen", 800.0, CssMediaResult.Matches)]
    [InlineData("(max-width: 600px)", "screen", 800.0, CssMediaResult.DoesNotMatch)]
    [InlineData("(orientation: landscape)", "screen", 800.0, CssMediaResult.Unsupported)]
    [InlineData("not print", "screen", null, CssMediaResult.Matches)]
    [InlineData("print, screen", "screen", null, CssMediaResult.Matches)]
    public void MediaQueriesEvaluate(string query, string medium, double? width, CssMediaResult expected)
    {
        // An unsupported feature such as orientation gives Unsupported, not a mismatch. not
        // inverts the result, and a comma list matches when any part does.
        Assert.Equal(expected, CssMediaQuery.Evaluate(query, medium, width));
    }

    [Fact]
    public void EinbettenWritesCascadeIntoStyleAttributes()
    {
        // The important blue beats the inline green, while the inline margin beats the
        // stylesheet's 0. The style element is dropped and the document is wrapped in html, head
        // and body. Entities stay escaped, and br stays a void tag. Markup without a style element
        // is returned unchanged.
        string result = CssEinbetter.Einbetten(
            "<style>p { color: red; margin: 0 } .n { color: blue !important }</style>"
            + "<p class=\"n\" style=\"margin: 2px; color: green\">a &amp; b</p><br>");

        Assert.Equal("<html><head></head><body><p class=\"n\" style=\"color: blue; margin: 2px\">a &amp; b</p><br></body></html>", result);
        Assert.Equal("<p>plain</p>", CssEinbetter.Einbetten("<p>plain</p>"));
    }
}
