/*
 * Turns Markdown text into a complete HTML document with the print stylesheet embedded in its
 * head. Convert normalizes line endings and leading tabs, then RenderBlocks walks the lines top to
 * bottom. It classifies each non-blank line in a fixed priority order and hands it to a block
 * renderer, which consumes a run of lines and returns the index of the first line it did not use.
 * Blockquotes and nested list content are rendered again by calling RenderBlocks recursively on
 * stripped copies of their lines. Headings, paragraphs, table cells and list items pass their text
 * to RenderInline, which recurses for link labels and emphasized text. The class keeps no state
 * beyond the stylesheet constant; output goes into the StringBuilder handed down.
 */
using System.Globalization;
using System.Text;

namespace AlnoTo.Markdown;

/// <summary>
/// Erzeugt aus dem Markdown-Wiki ein vollständiges, sanft paginierbares Dokument.
/// Der Konverter wird <b>selbst implementiert</b> — ohne fertige Markdown-Implementation.
///
/// unterstützt den produktiv genutzten Satz:
/// <para>
/// Überschriften, Absätze mit Zeilenumbruch, Fett/ Kursiv /
/// kombiniert/ Durchgestrichen, Inline-Code, Codeblöcke (``` und
/// Einrückung), Blockquote, Listen — einfach, mehrfach verschachtelt
/// und gemischt nummeriert/ Aufzählungen, Tabellen mit Ausrichtung,
/// Trennlinien, Links, Bilder, Escapes.
/// </para>
/// </summary>
public static class MarkdownToHtml
{
    /// <summary>Sanftes Stylesheet für den Druck: Inhalt umfliesst, nicht überschiesst.</summary>
    public const string DefaultStylesheet =
        "body { font-family: Helvetica, Arial, sans-serif; font-size: 11pt; color: #1a1a1a; line-height: 1.5; }\r\n" +
        "h1, h2, h3, h4, h5, h6 { font-family: Helvetica, Arial, sans-serif; color: #111111; margin-top: 18pt; margin-bottom: 6pt; }\r\n" +
        "h1 { font-size: 22pt; border-bottom: 1pt solid #cccccc; padding-bottom: 3pt; }\r\n" +
        "h2 { font-size: 17pt; border-bottom: 1pt solid #dddddd; padding-bottom: 2pt; }\r\n" +
        "h3 { font-size: 14pt; }\r\n" +
        "p { margin-top: 0pt; margin-bottom: 8pt; }\r\n" +
        "a { color: #1155cc; }\r\n" +
        "code { font-family: Courier, monospace; background-color: #f2f2f2; color: #b02a37; padding: 1pt 3pt; }\r\n" +
        "pre { font-family: Courier, monospace; background-color: #f6f6f6; border: 1pt solid #e0e0e0; padding: 8pt; margin-bottom: 10pt; }\r\n" +
        "pre code { background-color: transparent; color: #1a1a1a; padding: 0pt; }\r\n" +
        "blockquote { border-left: 3pt solid #cccccc; padding-left: 10pt; margin-left: 0pt; color: #555555; }\r\n" +
        "ul, ol { margin-top: 0pt; margin-bottom: 8pt; }\r\n" +
        "li { margin-bottom: 3pt; }\r\n" +
        "table { border-collapse: collapse; margin-bottom: 10pt; }\r\n" +
        "th, td { border: 1pt solid #cccccc; padding: 4pt 8pt; }\r\n" +
        "th { background-color: #f2f2f2; text-align: left; }\r\n" +
        "hr { border: none; border-top: 1pt solid #cccccc; margin: 12pt 0pt; }";

    /// <summary>Komplettes, ausdruckbares HTML-Dokument.</summary>
    public static string Convert(string markdown)
    {
        // A null argument throws; an empty string yields a document with an empty body, because
        // its single empty line is blank and skipped.
        ArgumentNullException.ThrowIfNull(markdown);
        var body = new StringBuilder();
        // The body is rendered first so it can be placed between the opening body tag and the
        // closing tags below.
        RenderBlocks(SplitLines(markdown), body);
        var html = new StringBuilder();
        // The stylesheet is inserted verbatim inside a style element, and the meta tag declares
        // UTF-8 for the output.
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>\n")
            .Append(DefaultStylesheet)
            .Append("\n</style></head><body>\n")
            .Append(body)
            .Append("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// CRLF is replaced before lone CR so that a Windows line ending becomes one newline, not two;
    /// "a\r\nb\rc" becomes ["a", "b", "c"]. A trailing newline leaves a final empty line, which
    /// RenderBlocks skips as blank.
    /// </summary>
    private static List<string> SplitLines(string markdown) =>
        [.. markdown.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n').Select(ExpandLeadingTabs)];
    /// <summary>Tabs werden als harte Einrückung (4er-Stopp) behandelt.</summary>
    private static string ExpandLeadingTabs(string line)
    {
        // Only tabs at the very start count, and each becomes four spaces regardless of column;
        // "\t\t- x" becomes eight spaces plus "- x", so it can form a nested list. A tab after a
        // space or inside text is left alone.
        int tabs = 0;
        while (tabs < line.Length && line[tabs] == '\t') tabs++;
        return tabs == 0 ? line : new string(' ', tabs * 4) + line[tabs..];
    }

    // ----------------------------------------------------------- blockebene

    private static void RenderBlocks(List<string> lines, StringBuilder html)
    {
        // Every branch below must advance i, because each renderer returns the index of the first
        // line it did not consume.
        int i = 0;
        while (i < lines.Count)
        {
            var line = lines[i];
            if (IsBlank(line)) { i++; continue; }

            // Detection mostly uses the left-trimmed line, so leading spaces do not stop a
            // heading, fence, quote or rule from being recognized. Lists and indented code look at
            // the untrimmed line because they need the indent.
            var trimmed = line.TrimStart();

            // The branch order sets priority: a fence wins even when indented by four spaces, and
            // a rule such as "- - -" or "* * *" is taken before the list check can see it.
            if (TryFenceMarker(trimmed, out var fence, out var language))
            {
                // RenderFencedCode returns the index just after the closing fence, or lines.Count
                // if no fence closes the block.
                i = RenderFencedCode(lines, i, fence, language, html);
            }
            else if (TryHeading(trimmed, out var level, out var text))
            {
                // TryHeading guarantees a level from 1 to 6, so the tag name is always h1 through
                // h6.
                html.Append("<h").Append(level).Append('>').Append(RenderInline(text))
                    .Append("</h").Append(level).Append(">\n");
                i++;
            }
            else if (TryPageBreak(trimmed, out var side))
            {
                // Seitenumbruch, auch auf rechte / linke Seite zwingbar.
                html.Append("<div style=\"page-break-before:").Append(side).Append("\"></div>\n");
                // Only a line that exactly matches one of the page-break keywords reaches here;
                // other text on the line makes it a paragraph.
                i++;
            }
            else if (IsThematicBreak(trimmed))
            {
                html.Append("<hr />\n");
                i++;
            }
            else if (trimmed.StartsWith('>'))
            {
                // RenderBlockquote takes every following line that starts with '>' and renders
                // their contents recursively.
                i = RenderBlockquote(lines, i, html);
            }
            else if (line.Contains('|') && i + 1 < lines.Count && IsTableDelimiter(lines[i + 1]))
            {
                // A table needs a pipe in this line and a delimiter row directly below it. For
                // example, "a | b" followed by "--- | :---:" starts a table with two columns.
                i = RenderTable(lines, i, html);
            }
            else if (TryListMarker(line, out _, out _, out _, out _))
            {
                // TryListMarker counts leading spaces itself, so any indentation is accepted; "
                // - x" therefore becomes a list, not indented code.
                i = RenderList(lines, i, html);
            }
            else if (LeadingSpaces(line) >= 4)
            {
                // Indented code is only reached after every other block form has been ruled out.
                i = RenderIndentedCode(lines, i, html);
            }
            else
            {
                // Paragraph is the fallback, and the branches above guarantee its first line
                // cannot interrupt it, so at least one line is consumed.
                i = RenderParagraph(lines, i, html);
            }
        }
    }

    /// <summary>
    /// The closing line must start, after its leading whitespace, with the exact opening run, so
    /// "````" closes a "```" fence but "```" does not close a "````" one. Text after a closing
    /// fence is dropped. Lines keep their indentation and are HTML-escaped, but receive no inline
    /// formatting.
    /// </summary>
    private static int RenderFencedCode(List<string> lines, int start, string fence, string language, StringBuilder html)
    {
        var code = new StringBuilder();
        int i = start + 1;
        for (; i < lines.Count; i++)
        {
            var candidate = lines[i];
            // The i++ before break consumes the closing fence line so RenderBlocks resumes after
            // it.
            if (candidate.TrimStart().StartsWith(fence, StringComparison.Ordinal)) { i++; break; }
            code.Append(HtmlEscape(candidate)).Append('\n');
        }

        html.Append("<pre><code");
        // The whole info string becomes the class suffix, attribute-escaped; "```csharp" yields
        // class="language-csharp".
        if (language.Length > 0) html.Append(" class=\"language-").Append(HtmlAttribute(language)).Append('"');
        html.Append('>').Append(code).Append("</code></pre>\n");
        return i;
    }

    /// <summary>
    /// Collects lines indented by four or more spaces and strips exactly four from each; "    a",
    /// "", "    b" yields "a\n\nb\n".
    /// </summary>
    private static int RenderIndentedCode(List<string> lines, int start, StringBuilder html)
    {
        var code = new StringBuilder();
        int i = start;
        for (; i < lines.Count; i++)
        {
            if (!IsBlank(lines[i]) && LeadingSpaces(lines[i]) < 4) break;
            // A blank line stays in the block only if more indented code follows it. Trailing
            // blanks are left for RenderBlocks to skip.
            if (IsBlank(lines[i]) && !HasMoreIndentedCode(lines, i)) break;
            // Slicing at 4 is in range because only blank lines or lines with at least four
            // leading spaces get past the two checks above.
            code.Append(HtmlEscape(IsBlank(lines[i]) ? string.Empty : lines[i][4..])).Append('\n');
        }
        html.Append("<pre><code>").Append(code).Append("</code></pre>\n");
        return i;
    }

    /// <summary>
    /// Looks past a run of blank lines and decides by the first non-blank line only; reaching the
    /// end of input returns false.
    /// </summary>
    private static bool HasMoreIndentedCode(List<string> lines, int fromBlank)
    {
        for (int j = fromBlank + 1; j < lines.Count; j++)
        {
            if (!IsBlank(lines[j])) return LeadingSpaces(lines[j]) >= 4;
        }
        return false;
    }

    /// <summary>
    /// Consumes consecutive lines whose first non-space character is '&gt;'. A line without '&gt;'
    /// ends the quote, even if it is not blank.
    /// </summary>
    private static int RenderBlockquote(List<string> lines, int start, StringBuilder html)
    {
        var inner = new List<string>();
        int i = start;
        for (; i < lines.Count && lines[i].TrimStart().StartsWith('>'); i++)
        {
            var content = lines[i].TrimStart()[1..];
            // Only one space after '>' is removed. Any further indentation stays, so four extra
            // spaces still make indented code inside the quote.
            if (content.StartsWith(' ')) content = content[1..];
            inner.Add(content);
        }
        html.Append("<blockquote>\n");
        // The recursive call makes "> > x" a blockquote nested in a blockquote, and lets lists,
        // code and headings appear inside quotes.
        RenderBlocks(inner, html);
        html.Append("</blockquote>\n");
        return i;
    }

    /// <summary>
    /// Absatz. Zeilen, die mit zwei Leerzeichen enden, erzeugen einen
    /// harten Zeilenumbruch; andere Zeilenumbrüche bleiben erhalten.
    /// </summary>
    private static int RenderParagraph(List<string> lines, int start, StringBuilder html)
    {
        var paragraph = new List<string>();
        int i = start;
        for (; i < lines.Count; i++)
        {
            var line = lines[i];
            if (IsBlank(line) || ParagraphInterrupted(lines, i)) break;
            paragraph.Add(line);
        }

        html.Append("<p>");
        for (int i2 = 0; i2 < paragraph.Count; i2++)
        {
            var line = paragraph[i2];
            // The hard-break test looks at the raw line, before Trim below removes the trailing
            // spaces it depends on.
            bool hardBreak = line.EndsWith("  ", StringComparison.Ordinal);
            html.Append(RenderInline(line.Trim()));
            // The last line never gets a break, even with trailing spaces. For example, "a  " then
            // "b" renders as "a<br />b".
            if (i2 < paragraph.Count - 1) html.Append(hardBreak ? "<br />" : "\n");
        }
        html.Append("</p>\n");
        return i;
    }

    /// <summary>Prüft, ob die Zeile einen laufenden Absatz durch eine andere Blockform unterbricht.</summary>
    private static bool ParagraphInterrupted(List<string> lines, int index)
    {
        var line = lines[index];
        var trimmed = line.TrimStart();
        return TryHeading(trimmed, out _, out _)
            || TryFenceMarker(trimmed, out _, out _)
            || trimmed.StartsWith('>')
            || IsThematicBreak(trimmed)
            || TryListMarker(line, out _, out _, out _, out _)
            || (line.Contains('|') && index + 1 < lines.Count && IsTableDelimiter(lines[index + 1]));
    }

    /// <summary>
    /// The header row fixes the column count. Body rows continue while a line contains a pipe and
    /// is not blank, so a line without '|' ends the table.
    /// </summary>
    private static int RenderTable(List<string> lines, int start, StringBuilder html)
    {
        var header = SplitTableRow(lines[start]);
        // Delimiter cells beyond the header width are ignored, and missing ones count as plain
        // "-".
        var alignments = ParseAlignments(lines[start + 1], header.Count);

        html.Append("<table>\n<thead>\n<tr>");
        for (int c = 0; c < header.Count; c++)
            html.Append("<th").Append(AlignAttribute(alignments, c)).Append('>').Append(RenderInline(header[c])).Append("</th>");
        html.Append("</tr>\n</thead>\n<tbody>\n");

        int i = start + 2;
        for (; i < lines.Count && lines[i].Contains('|') && !IsBlank(lines[i]); i++)
        {
            var cells = SplitTableRow(lines[i]);
            html.Append("<tr>");
            for (int c = 0; c < header.Count; c++)
            {
                // fehlende Zellen bleiben leer, überzählige entfallen
                var cell = c < cells.Count ? cells[c] : string.Empty;
                html.Append("<td").Append(AlignAttribute(alignments, c)).Append('>').Append(RenderInline(cell)).Append("</td>");
            }
            html.Append("</tr>\n");
        }
        html.Append("</tbody>\n</table>\n");
        return i;
    }

    /// <summary>
    /// A null alignment adds no attribute. The only possible values are center, right and left,
    /// which are inserted unescaped into the style.
    /// </summary>
    private static string AlignAttribute(IReadOnlyList<string?> alignments, int column) =>
        column < alignments.Count && alignments[column] is { } align ? " style=\"text-align:" + align + "\"" : string.Empty;

    /// <summary>Aus der Trennzeilen-Syntax `:---`, `:---:`, `---:` wird die Ausrichtung.</summary>
    private static List<string?> ParseAlignments(string delimiterLine, int columnCount)
    {
        var cells = SplitTableRow(delimiterLine);
        var alignments = new List<string?>();
        for (int i = 0; i < columnCount; i++)
        {
            var cell = i < cells.Count ? cells[i].Trim() : "-";
            bool left = cell.StartsWith(':');
            bool right = cell.EndsWith(':');
            alignments.Add(left && right ? "center" : right ? "right" : left ? "left" : null);
        }
        return alignments;
    }

    /// <summary>
    /// Every cell must contain only '-' and ':' and at least one '-'. A bare "---" line counts,
    /// because a row without pipes gives one cell, so a line containing '|' followed by "---"
    /// starts a table.
    /// </summary>
    private static bool IsTableDelimiter(string line)
    {
        var cells = SplitTableRow(line);
        if (cells.Count == 0) return false;
        foreach (var cell in cells)
        {
            var c = cell.Trim();
            if (c.Length == 0 || !c.All(ch => ch == '-' || ch == ':') || !c.Contains('-')) return false;
        }
        return true;
    }

    /// <summary>Teilt eine Tabellenzeile an `|`, respektiert aber `\|`.</summary>
    private static List<string> SplitTableRow(string line)
    {
        var trimmed = line.Trim();
        if (trimmed.StartsWith('|')) trimmed = trimmed[1..];
        if (trimmed.EndsWith('|')) trimmed = trimmed[..^1];

        var cells = new List<string>();
        var current = new StringBuilder();
        for (int i = 0; i < trimmed.Length; i++)
        {
            // An escaped pipe is copied as a literal '|' and skipped, so it does not split the
            // cell.
            if (trimmed[i] == '\\' && i + 1 < trimmed.Length && trimmed[i + 1] == '|')
            {
                current.Append('|');
                i++;
                continue;
            }
            if (trimmed[i] == '|') { cells.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(trimmed[i]);
        }
        cells.Add(current.ToString().Trim());
        return cells;
    }

    /// <summary>
    /// Listenblock vom ersten bis zum letzten zugehörigen Zeileneintrag.
    /// Geschwisterlisten und verschachtelte Listen werden rekursiv zerlegt;
    /// leere Zeilen zwischen losen Listen bleiben Leerzeilen
    /// innerhalb des Blocks.
    /// </summary>
    private static int RenderList(List<string> lines, int start, StringBuilder html)
    {
        TryListMarker(lines[start], out int listIndent, out bool ordered, out _, out _);

        var block = new List<string>();
        int i = start;
        while (i < lines.Count)
        {
            var line = lines[i];
            if (IsBlank(line))
            {
                // A blank line is kept only when the next non-blank line still belongs to the
                // list. Otherwise the list ends and the blank is left for RenderBlocks.
                if (!NextBelongsToList(lines, i, listIndent)) break;
                block.Add(line);
                i++;
                continue;
            }

            int indent = LeadingSpaces(line);
            // A line stays if it is a marker at or beyond the list indent, or any line indented
            // deeper. Unindented plain text after "- a" ends the list instead of continuing the
            // item.
            if (!(TryListMarker(line, out int itemIndent, out _, out _, out _) && itemIndent >= listIndent)
                && indent <= listIndent)
            {
                break;
            }
            block.Add(line);
            i++;
        }

        RenderListBlock(block, listIndent, ordered, html);
        return i;
    }

    /// <summary>Eine Leerzeile gehört zur Liste, wenn danach ein passender Eintrag folgt.</summary>
    private static bool NextBelongsToList(List<string> lines, int fromBlank, int firstIndent)
    {
        for (int j = fromBlank + 1; j < lines.Count; j++)
        {
            if (!IsBlank(lines[j]))
                return TryListMarker(lines[j], out int indent, out _, out _, out _) ? indent >= firstIndent : LeadingSpaces(lines[j]) > firstIndent;
        }
        return false;
    }

    /// <summary>Ein Listenblock einer Listenebene; unterliegende Zeilen rekursiv.</summary>
    private static void RenderListBlock(List<string> block, int listIndent, bool ordered, StringBuilder html)
    {
        html.Append(ordered ? "<ol>\n" : "<ul>\n");
        int i = 0;
        while (i < block.Count)
        {
            if (IsBlank(block[i])) { i++; continue; }
            // Any line that is not an item at exactly this indent is passed over without output.
            if (!TryListMarker(block[i], out int indent, out _, out _, out int contentStart) || indent != listIndent)
            {
                i++;
                continue;
            }

            // contentStart points past the marker and its space, so "1. Text" yields "Text".
            var itemText = block[i][contentStart..];
            var children = new List<string>();
            i++;
            // Blank lines between an item and its next sibling also land in children. They are
            // harmless, because only non-blank children produce output.
            while (i < block.Count && (IsBlank(block[i]) || LeadingSpaces(block[i]) > listIndent))
            {
                children.Add(block[i]);
                i++;
            }

            html.Append("<li>").Append(RenderInline(itemText.Trim()));
            if (children.Any(l => !IsBlank(l))) RenderNestedChildren(children, html);
            html.Append("</li>\n");
        }
        html.Append(ordered ? "</ol>\n" : "</ul>\n");
    }

    /// <summary>Die eingerückten Unterzeilen eines Eintrags sind verschachtelte Listen oder einfacher Inhalt.</summary>
    private static void RenderNestedChildren(List<string> children, StringBuilder html)
    {
        int minIndent = children.Where(l => !IsBlank(l)).Select(LeadingSpaces).DefaultIfEmpty(0).Min();
        // Every non-blank line has at least minIndent leading spaces, so the slice keeps deeper
        // lines' extra indent for nested levels.
        var relative = children.Select(l => IsBlank(l) ? string.Empty : l.Length >= minIndent ? l[minIndent..] : l.TrimStart()).ToList();

        if (relative.Any(l => TryListMarker(l, out _, out _, out _, out _)))
        {
            RenderBlocks(relative, html);
            return;
        }
        // Without nested markers, continuation lines are joined with spaces onto the item text; "-
        // a" then "  more" yields "<li>a more</li>".
        var joined = string.Join(' ', relative.Where(l => !IsBlank(l)).Select(l => l.Trim()));
        if (joined.Length > 0) html.Append(' ').Append(RenderInline(joined));
    }

    /// <summary>Listenmarker: `- `, `* `, `+ ` oder `1. ` / `1) `.</summary>
    private static bool TryListMarker(string line, out int indent, out bool ordered, out int number, out int contentStart)
    {
        indent = LeadingSpaces(line);
        ordered = false;
        number = 0;
        contentStart = 0;

        int i = indent;
        if (i >= line.Length) return false;

        if (line[i] is '-' or '*' or '+')
        {
            if (i + 1 < line.Length && line[i + 1] == ' ') { contentStart = i + 2; return true; }
            return false;
        }

        int digits = 0;
        while (i < line.Length && char.IsAsciiDigit(line[i])) { i++; digits++; }
        if (digits > 0 && i < line.Length && (line[i] == ')' || line[i] == '.') && i + 1 < line.Length && line[i + 1] == ' ')
        {
            ordered = true;
            // NumberStyles.None accepts plain digits only. A digit run too large for int leaves
            // number at 0, but the marker is still accepted.
            int.TryParse(line.AsSpan(indent, digits), NumberStyles.None, CultureInfo.InvariantCulture, out number);
            contentStart = i + 2;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Needs one to six '#' followed by a space or the end of the line, so "#tag" and "####### x"
    /// are not headings, while "#" alone is an empty h1.
    /// </summary>
    private static bool TryHeading(string trimmed, out int level, out string text)
    {
        level = 0;
        text = string.Empty;
        int hashes = 0;
        while (hashes < trimmed.Length && trimmed[hashes] == '#') hashes++;
        if (hashes is < 1 or > 6) return false;
        if (hashes < trimmed.Length && trimmed[hashes] != ' ') return false;
        level = hashes;
        text = trimmed[hashes..].Trim();
        var stripped = text.TrimEnd('#');
        // A closing run of '#' is dropped only if it stands after a space or makes up the whole
        // text. "## Title ##" gives "Title", "## C#" keeps "C#", and "# ###" gives empty text.
        if (stripped.Length == 0 || stripped.EndsWith(' ')) text = stripped.TrimEnd();
        return true;
    }

    /// <summary>
    /// The full run of fence characters is returned, so "````csharp" yields fence "````" and
    /// language "csharp".
    /// </summary>
    private static bool TryFenceMarker(string trimmed, out string fence, out string language)
    {
        fence = string.Empty;
        language = string.Empty;
        char fenceChar;
        if (trimmed.StartsWith("```", StringComparison.Ordinal)) fenceChar = '`';
        else if (trimmed.StartsWith("~~~", StringComparison.Ordinal)) fenceChar = '~';
        else return false;

        int count = 0;
        while (count < trimmed.Length && trimmed[count] == fenceChar) count++;
        fence = new string(fenceChar, count);
        var info = trimmed[count..].Trim();
        // A backtick fence whose info string contains a backtick is rejected, so "```x```" on one
        // line stays inline code in a paragraph.
        if (fenceChar == '`' && info.Contains('`')) return false;
        language = info;
        return true;
    }

    private static bool IsThematicBreak(string trimmed)
    {
        // Spaces are removed before checking, so "- - -" and "***" qualify, while mixed characters
        // such as "-*-" do not.
        var compact = trimmed.Replace(" ", string.Empty, StringComparison.Ordinal);
        return compact.Length >= 3 && (compact.All(c => c == '-') || compact.All(c => c == '*') || compact.All(c => c == '_'));
    }

    /// <summary>
    /// Seitenumbrüche aus dem Wiki-Schema: die bekannten `\newpage` /
    /// `\pagebreak`-Varianten, dazu die seitenzielgenauen:
    /// `\newpage-right` (rechte Seite), `\newpage-left` (linke Seite).
    /// </summary>
    private static bool TryPageBreak(string trimmed, out string side)
    {
        // The line must match a keyword exactly, case included. The value is emitted as the CSS
        // page-break-before value: always, right or left.
        side = "always";
        switch (trimmed.Trim())
        {
            case @"\newpage":
            case @"\pagebreak":
                side = "always";
                return true;
            case @"\newpage-right":
            case @"\newpage-recto":
            case @"\pagebreak-right":
                side = "right";
                return true;
            case @"\newpage-verso":
            case @"\newpage-left":
            case @"\pagebreak-left":
                side = "left";
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Whitespace of any kind counts as blank, so a line of spaces or tabs ends paragraphs and
    /// lists.
    /// </summary>
    private static bool IsBlank(string line) => line.Trim().Length == 0;

    /// <summary>
    /// Only the space character is counted; a tab after leading spaces stops the count.
    /// </summary>
    private static int LeadingSpaces(string line)
    {
        int n = 0;
        while (n < line.Length && line[n] == ' ') n++;
        return n;
    }

    // ----------------------------------------------------------- inlineebene

    private static string RenderInline(string text)
    {
        // Scans left to right, trying constructs in a fixed order: escape, code span, image, link,
        // then emphasis. Whatever matches appends its HTML and skips the characters it consumed.
        // Code spans come before emphasis, so "*" inside backticks stays literal. An unmatched
        // marker falls through as a plain escaped character.
        var sb = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];

            // Escapes
            if (c == '\\' && i + 1 < text.Length && IsEscapable(text[i + 1]))
            {
                // The escaped character is output literally; "\*x\*" gives "*x*". A backslash
                // before a character that is not escapable stays visible.
                sb.Append(HtmlEscape(text[i + 1].ToString()));
                i += 2;
                continue;
            }

            // Inline-Code
            if (c == '`' && TryInlineCode(text, i, out var codeHtml, out var consumed))
            {
                sb.Append(codeHtml);
                i += consumed;
                continue;
            }

            // Bild / Link
            if (c == '!' && i + 1 < text.Length && text[i + 1] == '[' && TryImage(text, i, out var imageHtml, out consumed))
            {
                // If the image is rejected, for example because of a script URL, '!' is output and
                // the next pass tries '[' as a link, which then renders only its label.
                sb.Append(imageHtml); i += consumed; continue;
            }
            if (c == '[' && TryLink(text, i, out var linkHtml, out consumed))
            {
                sb.Append(linkHtml); i += consumed; continue;
            }

            // Fett, Kursiv, Durchgestrichen
            if (c is '*' or '_' or '~' && TryEmphasis(text, i, out var emphasisHtml, out consumed))
            {
                sb.Append(emphasisHtml); i += consumed; continue;
            }

            // The fallback escapes one character at a time, so any text outside a recognized
            // construct is still HTML-safe.
            sb.Append(HtmlEscape(c.ToString()));
            i++;
        }
        return sb.ToString();
    }

    /// <summary>Inline-Code: Ketten gleicher Längen, ein führender/abschliessender Leerschritt wird entfernt.</summary>
    private static bool TryInlineCode(string text, int start, out string html, out int consumed)
    {
        html = string.Empty;
        consumed = 0;

        int runLength = 0;
        while (start + runLength < text.Length && text[start + runLength] == '`') runLength++;
        var fence = new string('`', runLength);

        int close = text.IndexOf(fence, start + runLength, StringComparison.Ordinal);
        // A match followed by another backtick belongs to a longer run. The whole run is skipped
        // and the search starts again after it.
        while (close >= 0 && close + runLength < text.Length && text[close + runLength] == '`')
        {
            while (close < text.Length && text[close] == '`') close++;
            close = text.IndexOf(fence, close, StringComparison.Ordinal);
        }
        if (close < 0) return false;

        var content = text[(start + runLength)..close];
        if (content.Length >= 2 && content.StartsWith(' ') && content.EndsWith(' ') && content.Trim().Length > 0)
            content = content[1..^1];

        // Content is only HTML-escaped, never inline-rendered.
        html = "<code>" + HtmlEscape(content) + "</code>";
        // The count runs from the opening backtick through the closing run: close + runLength -
        // start.
        consumed = close + runLength - start;
        return true;
    }

    /// <summary>
    /// Link parts are read from the '[' after '!'. The label becomes an attribute-escaped alt text
    /// without inline formatting, and consumed counts from the '!'.
    /// </summary>
    private static bool TryImage(string text, int start, out string html, out int consumed)
    {
        html = string.Empty;
        consumed = 0;
        if (!TryReadLinkParts(text, start + 1, out _, out var label, out var url, out var afterUrl)) return false;
        if (HasScriptScheme(url)) return false;
        html = "<img src=\"" + HtmlAttribute(url) + "\" alt=\"" + HtmlAttribute(label) + "\" />";
        consumed = afterUrl - start;
        return true;
    }

    private static bool TryLink(string text, int start, out string html, out int consumed)
    {
        html = string.Empty;
        consumed = 0;
        if (!TryReadLinkParts(text, start, out _, out var label, out var url, out var afterUrl)) return false;
        // A script-scheme link renders only its label, without an anchor. Otherwise the label is
        // inline-rendered, so it may contain emphasis or code.
        html = HasScriptScheme(url)
            ? RenderInline(label)
            : "<a href=\"" + HtmlAttribute(url) + "\">" + RenderInline(label) + "</a>";
        consumed = afterUrl - start;
        return true;
    }

    /// <summary>Erkennt URLs mit Skript-Schema (`javascript:`, `vbscript:`), auch mit eingestreuten Leer- und Steuerzeichen.</summary>
    private static bool HasScriptScheme(string url)
    {
        var compact = new string(url.Where(ch => ch > ' ').ToArray());
        int colon = compact.IndexOf(':');
        if (colon <= 0) return false;
        var scheme = compact[..colon];
        return scheme.Equals("javascript", StringComparison.OrdinalIgnoreCase)
            || scheme.Equals("vbscript", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Konsumiert `[label](url)` ab der öffnenden eckigen Klammer; verschachtelte eckige Klammern in der Beschriftung sind zulässig.</summary>
    private static bool TryReadLinkParts(string text, int bracketOpen, out int labelEnd, out string label, out string url, out int afterUrl)
    {
        labelEnd = 0;
        label = string.Empty;
        url = string.Empty;
        afterUrl = 0;

        if (bracketOpen >= text.Length || text[bracketOpen] != '[') return false;
        int depth = 0;
        int close = -1;
        for (int i = bracketOpen; i < text.Length; i++)
        {
            if (text[i] == '\\') { i++; continue; }
            if (text[i] == '[') depth++;
            else if (text[i] == ']')
            {
                depth--;
                if (depth == 0) { close = i; break; }
            }
        }
        if (close < 0 || close + 1 >= text.Length || text[close + 1] != '(') return false;

        int closeParen = text.IndexOf(')', close + 2);
        if (closeParen < 0) return false;

        labelEnd = close;
        label = text[(bracketOpen + 1)..close];
        // The destination ends at the first blank; a title after it ("[a](u "T")") is not part of it.
        url = text[(close + 2)..closeParen].Trim().Split(' ', '\t', '\n')[0];
        afterUrl = closeParen + 1;
        return true;
    }

    /// <summary>Kursiv `*` / `_`, fett `**` / `__`, ggf. ineinander verschachtelt; durchgestrichen `~~`.</summary>
    private static bool TryEmphasis(string text, int start, out string html, out int consumed)
    {
        html = string.Empty;
        consumed = 0;

        char marker = text[start];
        if (marker == '~') return start + 1 < text.Length && text[start + 1] == '~' && TryDelimited(text, start, "~~", "del", out html, out consumed);

        bool strong = start + 1 < text.Length && text[start + 1] == marker;
        // `_` öffnet nur an Wortgrenzen.
        if (marker == '_' && !OpensAtWordBoundary(text, start)) return false;

        var delimiter = strong ? new string(marker, 2) : marker.ToString();
        var tag = strong ? "strong" : "em";
        return TryDelimited(text, start, delimiter, tag, out html, out consumed);
    }

    /// <summary>
    /// The opener must be followed by a non-space and the closer preceded by one, with at least one
    /// character between them. Candidates that fail are skipped and the search continues, so "*a
    /// *b*" closes at the last '*'.
    /// </summary>
    private static bool TryDelimited(string text, int start, string delimiter, string tag, out string html, out int consumed)
    {
        html = string.Empty;
        consumed = 0;
        int contentStart = start + delimiter.Length;
        if (contentStart >= text.Length || text[contentStart] == ' ') return false;

        int searchFrom = contentStart;
        while (searchFrom < text.Length)
        {
            int close = text.IndexOf(delimiter, searchFrom, StringComparison.Ordinal);
            if (close < 0) return false;
            if (close > contentStart && text[close - 1] != ' ')
            {
                // Schliessendes `_` muss an einer Wortgrenze stehen, ansonsten ist es ein Innenteilchen.
                if (delimiter == "_" && !ClosesAtWordBoundary(text, close))
                {
                    // For example, "_a_b_": the '_' before 'b' is skipped because a letter follows
                    // it, and the last '_' closes, giving inner "a_b".
                    searchFrom = close + delimiter.Length;
                    continue;
                }
                // A combined marker run such as "***x***" closes at the end of the run, so the inner
                // text keeps its own single marker on both sides.
                if (text[contentStart] == delimiter[0] && close + delimiter.Length < text.Length && text[close + delimiter.Length] == delimiter[0]) close++;
                // For "***x***", close moves from 4 to 5, inner is "*x*" and consumed is 7, which
                // produces <strong><em>x</em></strong>.
                var inner = text[contentStart..close];
                // The inner text is rendered recursively, so emphasis, links and code nest inside
                // it.
                html = "<" + tag + ">" + RenderInline(inner) + "</" + tag + ">";
                consumed = close + delimiter.Length - start;
                return true;
            }
            searchFrom = close + delimiter.Length;
        }
        return false;
    }

    /// <summary>
    /// The start and end of text count as boundaries. char.IsLetterOrDigit also treats non-ASCII
    /// letters such as umlauts as word characters.
    /// </summary>
    private static bool OpensAtWordBoundary(string text, int index) => !char.IsLetterOrDigit(index == 0 ? ' ' : text[index - 1]);
    private static bool ClosesAtWordBoundary(string text, int index) => !char.IsLetterOrDigit(index + 1 >= text.Length ? ' ' : text[index + 1]);

    /// <summary>
    /// These are the characters a backslash can make literal in RenderInline.
    /// </summary>
    private static bool IsEscapable(char c) =>
        c is '!' or '#' or '(' or ')' or '*' or '+' or '-' or '.' or '>' or '[' or '\\' or ']' or '_' or '`' or '{' or '|' or '}' or '~';

    /// <summary>
    /// '&amp;' is replaced first so that the entities added by the later replacements are not
    /// escaped again.
    /// </summary>
    private static string HtmlEscape(string s) => s.Replace("&", "&amp;", StringComparison.Ordinal)
        .Replace("<", "&lt;", StringComparison.Ordinal)
        .Replace(">", "&gt;", StringComparison.Ordinal);
    /// <summary>
    /// Adds &amp;quot; on top of HtmlEscape, because every attribute value here is written inside
    /// double quotes.
    /// </summary>
    private static string HtmlAttribute(string s) => HtmlEscape(s).Replace("\"", "&quot;", StringComparison.Ordinal);
}
