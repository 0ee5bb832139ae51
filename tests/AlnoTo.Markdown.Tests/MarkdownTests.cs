/*
 * Checks the two Markdown renderers. MarkdownToHtml.Convert wraps its body in a full page with the
 * default stylesheet. MarkdownWebseite yields a title, a section list with anchors and body HTML,
 * and also renders inline text. The Faerbung colourer is checked as well. Expected output is
 * matched as exact HTML substrings, so any change to whitespace or tag order in the renderers
 * breaks these tests.
 */
using System.Text;
using AlnoTo.Markdown;

namespace AlnoTo.Markdown.Tests;

public class MarkdownTests
{
    [Fact]
    public void ConvertGivesCompleteDocument()
    {
        string html = MarkdownToHtml.Convert("# Titel\r\n\r\nEin **fett** und *kursiv*\r\nweiter <b>\r\n\r\n- a\r\n- b\r\n\r\n```cs\r\nx < y\r\n```\r\n\r\n\\newpage-right\r\n");

        Assert.StartsWith("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>", html);
        Assert.Contains(MarkdownToHtml.DefaultStylesheet, html);
        Assert.Contains("<h1>Titel</h1>", html);
        // CRLF is one line end, so both lines stay in one paragraph; raw markup is escaped.
        Assert.Contains("<p>Ein <strong>fett</strong> und <em>kursiv</em>\nweiter &lt;b&gt;</p>", html);
        Assert.Contains("<ul>\n<li>a</li>\n<li>b</li>\n</ul>", html);
        // The fence's info string becomes the language class, and its content is escaped.
        Assert.Contains("<code class=\"language-cs\">x &lt; y", html);
        // The backslash command turns into a page-break div on a right-hand page.
        Assert.Contains("<div style=\"page-break-before:right\"></div>", html);
        Assert.EndsWith("</body></html>", html);
        Assert.Throws<ArgumentNullException>(() => MarkdownToHtml.Convert(null!));
    }

    [Theory]
    [InlineData("[a](javascript:alert)", "<p>a</p>")]
    [InlineData("[a](https://x.de/?q=\"1\")", "<p><a href=\"https://x.de/?q=&quot;1&quot;\">a</a></p>")]
    [InlineData("[a](https://x.de \"Titel\")", "<p><a href=\"https://x.de\">a</a></p>")]
    [InlineData("![bild](b.png)", "<p><img src=\"b.png\" alt=\"bild\" /></p>")]
    [InlineData("`` `x` ``", "<p><code>`x`</code></p>")]
    [InlineData("12345678901. x", "<ol>\n<li>x</li>\n</ol>")]
    [InlineData("## C#", "<h2>C#</h2>")]
    [InlineData("***x***", "<p><strong><em>x</em></strong></p>")]
    [InlineData("`a``b`", "<p><code>a``b</code></p>")]
    [InlineData("~12 ~~x~~", "<p>~12 <del>x</del></p>")]
    public void ConvertInlineRules(string markdown, string body)
    {
        // A javascript: link loses its anchor but keeps its text, and a link title is dropped. An
        // 11-digit number still starts an ordered list. A single "~" stays literal while "~~"
        // marks deletion, and a double-backtick span keeps inner backticks.
        Assert.Contains("<body>\n" + body + "\n</body>", MarkdownToHtml.Convert(markdown));
    }

    [Fact]
    public void UmsetzeGivesTitleSectionsAndUniqueAnchors()
    {
        // The first h1 becomes Titel and is left out of Html. Later h1 and h2 headings are listed
        // with ASCII slugs, where umlauts and ß are spelled out and "&" is dropped. A repeated
        // slug gets "-2", and h3 gets an id but no list entry.
        Markdownseite seite = new MarkdownWebseite().Umsetze("# Haupt\n\n## Größe & Maß\n\ntext\n\n## Größe & Maß\n\n# Noch eins\n\n### Tief");

        Assert.Equal("Haupt", seite.Titel);
        Assert.Equal(new[] { ("groesse-mass", "Größe & Maß"), ("groesse-mass-2", "Größe & Maß"), ("noch-eins", "Noch eins") },
            seite.Abschnitte.Select(a => (a.Item1, a.Item2)));
        Assert.Contains("<h2 id=\"groesse-mass\">Größe &amp; Maß</h2>", seite.Html);
        Assert.Contains("<h3 id=\"tief\">Tief</h3>", seite.Html);
        Assert.DoesNotContain("Haupt", seite.Html);
    }

    [Fact]
    public void UmsetzeKeepsHashInTitleAndNumbersAnchorsUniquely()
    {
        Markdownseite seite = new MarkdownWebseite().Umsetze("# Haupt\n\n## A\n\n## A\n\n## A 2\n\n## C#");

        // Numbering appends even to a slug that only collides because of it. The second "A"
        // becomes a-2, so "A 2", whose slug a-2 is taken, becomes a-2-2, and "#" is dropped from
        // "C#".
        Assert.Equal(new[] { ("a", "A"), ("a-2", "A"), ("a-2-2", "A 2"), ("c", "C#") },
            seite.Abschnitte.Select(a => (a.Item1, a.Item2)));
    }

    [Fact]
    public void UmsetzeBlocks()
    {
        // The ordered list keeps its starting number, "\|" is a literal pipe in a cell, and the
        // html fence is coloured as xml.
        string html = new MarkdownWebseite().Umsetze("3. drei\n4. vier\n\n| a \\| b | c |\n|---|--:|\n| `x` | **y** |\n\n```html\n<b>\n```").Html;

        Assert.Contains("<ol start=\"3\">\n<li>drei</li>\n<li>vier</li>\n</ol>", html);
        Assert.Contains("<div class=\"tabelle\"><table>\n<thead><tr><th>a | b</th><th>c</th></tr></thead>", html);
        Assert.Contains("<tr><td><code>x</code></td><td><strong>y</strong></td></tr>", html);
        Assert.Contains("<pre class=\"code\" data-sprache=\"xml\"><code><ht>&lt;b</ht><ht>&gt;</ht></code></pre>", html);
    }

    [Theory]
    [InlineData("[a](javascript:x)", "[a](javascript:x)")]
    [InlineData("[a](data:x)", "[a](data:x)")]
    [InlineData("[a](seite.html#teil)", "<a href=\"seite.html#teil\">a</a>")]
    [InlineData("[a](mailto:x@y.de)", "<a href=\"mailto:x@y.de\">a</a>")]
    [InlineData("\\*\\*nicht\\*\\* <i>", "**nicht** &lt;i&gt;")]
    [InlineData("`docs/start.md`", "<a href=\"start.html\"><code>docs/start.md</code></a>")]
    [InlineData("`docs/Start.md`", "<code>docs/Start.md</code>")]
    public void InlineRules(string text, string html)
    {
        // Doku maps a doc name to a page, so the lowercase docs path becomes a link. The
        // capitalised one stays plain code, and javascript: and data: links stay as literal text.
        Assert.Equal(html, new MarkdownWebseite { Doku = name => name + ".html" }.Inline(text));
    }

    [Theory]
    [InlineData("j", "<a x='1'/><!-- c -->", "<ht>&lt;a</ht> <ha>x</ha>=<hs>'1'</hs><ht>/&gt;</ht><hc>&lt;!-- c --&gt;</hc>")]
    [InlineData("w", "i32.add ;; \"s\" // c", "<hk>i32.add</hk> ;; <hs>&quot;s&quot;</hs> <hc>// c</hc>")]
    [InlineData("text", "<a>", "&lt;a&gt;")]
    public void FaerbungHighlights(string sprache, string code, string html)
    {
        var sb = new StringBuilder();
        // ht marks tags, ha attributes, hs strings, hc comments and hk keywords, and "text" only
        // escapes.
        Faerbung.Schreibe(sprache, code, sb);
        Assert.Equal(html, sb.ToString());
    }
}
