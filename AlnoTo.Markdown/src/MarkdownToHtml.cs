/*
 * Turns a Markdown string into a complete HTML page by walking its lines, with no separate syntax
 * tree. Convert normalizes line endings and leading tabs. ConvertBlocks then steps through the
 * line list with an index and picks the first block rule that matches the current line. Each
 * Render method appends HTML to a shared StringBuilder and returns the index of the first line it
 * did not use. Blockquotes and nested list content are rendered by calling ConvertBlocks again on
 * dedented copies of their lines. Text in headings, paragraphs, list items, table cells and link
 * labels goes through FormatInline, which recurses into emphasis and link content; code blocks and
 * code spans are only HTML-escaped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace AlnoTo.Markdown;

/// <summary>
/// Converts Markdown text into a self-contained HTML document without external dependencies.
/// </summary>
public static class MarkdownToHtml
{
    /// <summary>
    /// The stylesheet applied to the HTML document produced by <see cref="Convert"/>:
    /// Helvetica/Arial sans-serif text with a light monospace shade for inline code.
    /// </summary>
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

    /// <summary>
    /// Converts Markdown text into a complete HTML document, embedding
    /// <see cref="DefaultStylesheet"/> in a &lt;style&gt; element.
    /// </summary>
    public static string Convert(string markdown)
    {
        // Null input throws before any output is built. An empty string still yields a complete
        // page with an empty body, because its single empty line is skipped as blank.
        ArgumentNullException.ThrowIfNull(markdown);
        StringBuilder body = new StringBuilder();
        // The body is rendered into its own builder and then spliced between the head and the
        // closing tags below.
        ConvertBlocks(SplitLines(markdown), body);
        StringBuilder result = new StringBuilder();
        result.Append("<!DOCTYPE html>\r\n");
        result.Append("<html>\r\n");
        result.Append("<head>\r\n");
        result.Append("<meta charset=\"utf-8\">\r\n");
        // The stylesheet is embedded verbatim, so the page needs no external files.
        result.Append("<style>");
        result.Append(DefaultStylesheet);
        result.Append("</style>\r\n");
        result.Append("</head>\r\n");
        result.Append("<body>\r\n");
        result.Append(body);
        result.Append("</body>\r\n");
        result.Append("</html>");
        return result.ToString();
    }

    /// <summary>
    /// Yields one string per line, with every ending ("\r\n", a lone "\r" or "\n") becoming a
    /// single split point and leading tabs widened. A trailing newline produces a final empty line,
    /// which block parsing skips as blank.
    /// </summary>
    private static List<string> SplitLines(string markdown)
    {
        // "\r\n" must be collapsed before a lone '\r' is replaced. In the other order each Windows
        // line ending would become two breaks, adding a blank line after every line and splitting
        // paragraphs.
        return markdown
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => ExpandTabs(line))
            .ToList();
    }

    /// <summary>
    /// Only tabs before the first other character are expanded, each to a fixed four spaces
    /// whatever the column. "\t\tx" becomes eight spaces then "x", while "a\tb" and " \tx" are
    /// returned unchanged. Indentation is counted in spaces everywhere else, so this is what lets
    /// tab-indented lines count as code or nested list content.
    /// </summary>
    private static string ExpandTabs(string line)
    {
        int leadingTabs = 0;
        while (leadingTabs < line.Length && line[leadingTabs] == '\t')
        {
            leadingTabs++;
        }

        if (leadingTabs == 0)
        {
            return line;
        }

        return new string(' ', leadingTabs * 4) + line.Substring(leadingTabs);
    }

    /// <summary>
    /// On each pass, the first rule that matches the line at index either appends a one-line
    /// element or calls a Render method that returns the next unused index. Every branch moves
    /// index forward, so the loop ends. The method is also called recursively for blockquote and
    /// list-item content, writing into the same builder.
    /// </summary>
    private static void ConvertBlocks(List<string> lines, StringBuilder html)
    {
        int index = 0;
        while (index < lines.Count)
        {
            string line = lines[index];
            if (IsBlank(line))
            {
                index++;
                continue;
            }

            // Most rules test the line with leading spaces removed, so indentation does not stop a
            // heading, fence, quote or rule from matching. Lists and indented code test the raw
            // line, because their meaning depends on indentation.
            string trimmedStart = line.TrimStart();
            if (IsFenceStart(trimmedStart, out string fenceChar, out string language))
            {
                // RenderFencedCode starts reading at the line after the opening fence.
                index = RenderFencedCode(lines, index, fenceChar, language, html);
                continue;
            }

            if (TryParseHeading(trimmedStart, out int level, out string headingText))
            {
                // The level is the count of leading '#', so "### Notes" becomes an h3. The heading
                // text is formatted inline.
                html.Append("<h").Append(level).Append('>').Append(FormatInline(headingText)).Append("</h").Append(level).Append(">\r\n");
                index++;
                continue;
            }

            // A line whose trimmed text is exactly one of the emoticon spellings becomes its own
            // paragraph. The replacement already opens the span, which is closed here.
            if (MapEmoji(trimmedStart, out string replacement))
            {
                html.Append("<p>").Append(replacement).Append("</span></p>\r\n");
                index++;
                continue;
            }

            // This test comes before the list test, so "- - -" and "* * *" become rules rather
            // than list items.
            if (IsHorizontalRule(trimmedStart))
            {
                html.Append("<hr>\r\n");
                index++;
                continue;
            }

            if (trimmedStart.StartsWith('>'))
            {
                index = RenderBlockquote(lines, index, html);
                continue;
            }

            // A table needs a line containing '|' followed by a divider line. The divider itself
            // needs no pipe: "---" splits into one cell and passes IsTableDivider, so "a | b"
            // above "---" starts a table.
            if (line.Contains('|', StringComparison.Ordinal) && index + 1 < lines.Count && IsTableDivider(lines[index + 1]))
            {
                index = RenderTable(lines, index, html);
                continue;
            }

            // Only the boolean result is used here; RenderList parses the first line again itself.
            if (TryParseListItem(line, out int bulletIndent, out bool ordered, out int orderedNumber, out int contentIndex))
            {
                index = RenderList(lines, index, html);
                continue;
            }

            // This test runs only after every other rule has failed. A line indented four or more
            // spaces that starts with a bullet or '#' is therefore still a list item or heading,
            // not code.
            if (GetIndent(line) >= 4)
            {
                index = RenderIndentedCode(lines, index, html);
                continue;
            }

            // This is the fallback. It always consumes at least the current line, because every
            // rule that StartsNewBlock checks has already failed for it.
            index = RenderParagraph(lines, index, html);
        }
    }

    /// <summary>
    /// Collects the raw lines up to the closing fence, HTML-escaped and each ended with '\n'; the
    /// closing line is consumed but not written. A line closes the block when, after leading
    /// spaces, it starts with the full opening run. So "````" closes a "```" block, but "```"
    /// cannot close a "````" one. Without a closing fence the block runs to the end of the input.
    /// </summary>
    private static int RenderFencedCode(List<string> lines, int startIndex, string fenceChar, string language, StringBuilder html)
    {
        StringBuilder code = new StringBuilder();
        int index = startIndex + 1;
        while (index < lines.Count)
        {
            string line = lines[index];
            if (line.TrimStart().StartsWith(fenceChar, StringComparison.Ordinal))
            {
                index++;
                break;
            }

            code.Append(EscapeHtml(line));
            code.Append('\n');
            index++;
        }

        html.Append("<pre><code");
        // An empty info string gives a bare <code>; "```cs" gives class="language-cs".
        if (language.Length > 0)
        {
            html.Append(" class=\"language-").Append(EscapeAttribute(language)).Append('"');
        }

        html.Append('>').Append(code).Append("</code></pre>\r\n");
        return index;
    }

    /// <summary>
    /// Removes exactly four spaces from each line, so deeper indentation stays in the code, and
    /// keeps blank lines inside the block as empty lines. A blank line ends the block when the next
    /// non-blank line is indented less than four spaces, so trailing blank lines are not taken in.
    /// </summary>
    private static int RenderIndentedCode(List<string> lines, int startIndex, StringBuilder html)
    {
        StringBuilder code = new StringBuilder();
        int index = startIndex;
        while (index < lines.Count && (GetIndent(lines[index]) >= 4 || IsBlank(lines[index])))
        {
            if (IsBlank(lines[index]) && !ContinuesIndentedCode(lines, index))
            {
                break;
            }

            // A whitespace-only line shorter than four characters would make Substring(4) throw,
            // so blank lines are always written as empty.
            code.Append(EscapeHtml(IsBlank(lines[index]) ? string.Empty : lines[index].Substring(4)));
            code.Append('\n');
            index++;
        }

        html.Append("<pre><code>").Append(code).Append("</code></pre>\r\n");
        return index;
    }

    /// <summary>
    /// Looks past a run of blank lines to the first non-blank line; returns false when only blank
    /// lines remain.
    /// </summary>
    private static bool ContinuesIndentedCode(List<string> lines, int index)
    {
        for (int next = index + 1; next < lines.Count; next++)
        {
            if (!IsBlank(lines[next]))
            {
                return GetIndent(lines[next]) >= 4;
            }
        }

        return false;
    }

    /// <summary>
    /// Takes consecutive lines whose trimmed form starts with '&gt;'. The first line without one
    /// ends the quote, so an unmarked continuation line is not part of it. Each line loses the
    /// '&gt;' and at most one following space, then the lines are rendered with ConvertBlocks. Thus
    /// "&gt; &gt; x" becomes a quote inside a quote, and "&gt; # T" a heading inside a quote.
    /// </summary>
    private static int RenderBlockquote(List<string> lines, int startIndex, StringBuilder html)
    {
        List<string> quotedLines = new List<string>();
        int index = startIndex;
        while (index < lines.Count && lines[index].TrimStart().StartsWith('>'))
        {
            string quoted = lines[index].TrimStart().Substring(1);
            if (quoted.StartsWith(' '))
            {
                quoted = quoted.Substring(1);
            }

            quotedLines.Add(quoted);
            index++;
        }

        html.Append("<blockquote>\r\n");
        ConvertBlocks(quotedLines, html);
        html.Append("</blockquote>\r\n");
        return index;
    }

    /// <summary>
    /// Gathers lines until a blank line or a line that would start another block, then joins them.
    /// Each line is trimmed and separated from the next by a space, or by &lt;br&gt; when the
    /// earlier line ended with two spaces: "a  " then "b" gives "&lt;p&gt;a&lt;br&gt;b&lt;/p&gt;".
    /// Indented lines that are not list items, and emoticon lines, are not checked by
    /// StartsNewBlock, so they continue an open paragraph.
    /// </summary>
    private static int RenderParagraph(List<string> lines, int startIndex, StringBuilder html)
    {
        List<string> paragraphLines = new List<string>();
        int index = startIndex;
        while (index < lines.Count && !IsBlank(lines[index]) && !StartsNewBlock(lines, index))
        {
            paragraphLines.Add(lines[index]);
            index++;
        }

        html.Append("<p>");
        for (int paragraphLine = 0; paragraphLine < paragraphLines.Count; paragraphLine++)
        {
            string text = paragraphLines[paragraphLine];
            // This is checked on the untrimmed text, because the Trim below removes the two
            // spaces.
            bool hardBreak = text.EndsWith("  ", StringComparison.Ordinal);
            html.Append(FormatInline(text.Trim()));
            if (paragraphLine < paragraphLines.Count - 1)
            {
                html.Append(hardBreak ? "<br>" : " ");
            }
        }

        html.Append("</p>\r\n");
        return index;
    }

    /// <summary>
    /// Repeats the block rules of ConvertBlocks that can interrupt a paragraph. A "---" line
    /// directly under text therefore ends the paragraph and becomes an &lt;hr&gt;.
    /// </summary>
    private static bool StartsNewBlock(List<string> lines, int index)
    {
        string raw = lines[index];
        string trimmed = raw.TrimStart();
        return IsFenceStart(trimmed, out _, out _) ||
            TryParseHeading(trimmed, out _, out _) ||
            trimmed.StartsWith('>') ||
            IsHorizontalRule(trimmed) ||
            TryParseListItem(raw, out _, out _, out _, out _) ||
            (raw.Contains('|', StringComparison.Ordinal) && index + 1 < lines.Count && IsTableDivider(lines[index + 1]));
    }

    /// <summary>
    /// The header row sets the column count: body rows with fewer cells get empty cells, and extra
    /// cells are dropped. Body rows continue while lines contain '|' and are not blank. The caller
    /// has already checked that the divider line at startIndex + 1 exists.
    /// </summary>
    private static int RenderTable(List<string> lines, int startIndex, StringBuilder html)
    {
        List<string> headerCells = SplitTableRow(lines[startIndex]);
        List<string> alignments = ParseTableAlignment(lines[startIndex + 1], headerCells.Count);

        html.Append("<table>\r\n<thead>\r\n<tr>");
        for (int column = 0; column < headerCells.Count; column++)
        {
            html.Append("<th").Append(AlignmentAttribute(alignments, column)).Append('>').Append(FormatInline(headerCells[column])).Append("</th>");
        }

        html.Append("</tr>\r\n</thead>\r\n<tbody>\r\n");
        int index = startIndex + 2;
        while (index < lines.Count && lines[index].Contains('|', StringComparison.Ordinal) && !IsBlank(lines[index]))
        {
            List<string> cells = SplitTableRow(lines[index]);
            html.Append("<tr>");
            for (int column = 0; column < headerCells.Count; column++)
            {
                string cell = column < cells.Count ? cells[column] : string.Empty;
                html.Append("<td").Append(AlignmentAttribute(alignments, column)).Append('>').Append(FormatInline(cell)).Append("</td>");
            }

            html.Append("</tr>\r\n");
            index++;
        }

        html.Append("</tbody>\r\n</table>\r\n");
        return index;
    }

    /// <summary>
    /// Columns whose alignment is null get no attribute. The value is one of the three fixed words
    /// produced by ParseTableAlignment, and it is inserted as is.
    /// </summary>
    private static string AlignmentAttribute(IReadOnlyList<string> alignments, int column)
    {
        if (column < alignments.Count && alignments[column] is { } alignment)
        {
            return " style=\"text-align:" + alignment + "\"";
        }

        return string.Empty;
    }

    /// <summary>
    /// Colons on a divider cell choose the alignment: ":---:" is center, "---:" right, ":---" left
    /// and "---" none (null). A header column with no divider cell is treated as "---". For
    /// example, "|:--|--:|" under three headers gives left, right, null.
    /// </summary>
    private static List<string> ParseTableAlignment(string line, int columnCount)
    {
        List<string> cells = SplitTableRow(line);
        List<string> alignments = new List<string>();
        for (int column = 0; column < columnCount; column++)
        {
            string cell = column < cells.Count ? cells[column].Trim() : "---";
            bool left = cell.StartsWith(':');
            bool right = cell.EndsWith(':');
            alignments.Add(left && right ? "center" : right ? "right" : left ? "left" : null);
        }

        return alignments;
    }

    /// <summary>
    /// The divider needs at least one cell, and every trimmed cell must be non-empty, contain only
    /// '-' and ':', and include at least one '-'. "| --- | :-: |" passes; "| --- | |" and "| : |"
    /// fail.
    /// </summary>
    private static bool IsTableDivider(string line)
    {
        List<string> cells = SplitTableRow(line);
        if (cells.Count == 0)
        {
            return false;
        }

        foreach (string cell in cells)
        {
            string trimmed = cell.Trim();
            if (trimmed.Length == 0 || !trimmed.All(character => character == '-' || character == ':') || !trimmed.Contains('-', StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Drops one leading and one trailing pipe, then splits the rest on '|' and trims each cell;
    /// "\|" becomes a literal pipe inside a cell. "| a | b\|c |" gives "a" and "b|c". The result
    /// always has at least one element, because the last cell is added even when empty.
    /// </summary>
    private static List<string> SplitTableRow(string line)
    {
        string content = line.Trim();
        if (content.StartsWith('|'))
        {
            content = content.Substring(1);
        }

        if (content.EndsWith('|'))
        {
            content = content.Substring(0, content.Length - 1);
        }

        List<string> cells = new List<string>();
        StringBuilder cell = new StringBuilder();
        for (int index = 0; index < content.Length; index++)
        {
            if (content[index] == '\\' && index + 1 < content.Length && content[index + 1] == '|')
            {
                cell.Append('|');
                index++;
                continue;
            }

            if (content[index] == '|')
            {
                cells.Add(cell.ToString().Trim());
                cell.Clear();
                continue;
            }

            cell.Append(content[index]);
        }

        cells.Add(cell.ToString().Trim());
        return cells;
    }

    /// <summary>
    /// First collects the list's lines, then renders the items. The first line's indent is the
    /// list's bullet column, and its marker type picks &lt;ol&gt; or &lt;ul&gt; for the whole list.
    /// Later items at that column join the same list whatever their marker, and the parsed start
    /// number is not used in the output. A blank line is kept only when ListContinues finds that
    /// the list resumes after it.
    /// </summary>
    private static int RenderList(List<string> lines, int startIndex, StringBuilder html)
    {
        TryParseListItem(lines[startIndex], out int bulletIndent, out bool ordered, out _, out _);
        List<string> items = new List<string>();
        int index = startIndex;
        while (index < lines.Count)
        {
            string line = lines[index];
            if (IsBlank(line))
            {
                if (!ListContinues(lines, index, bulletIndent))
                {
                    break;
                }

                items.Add(line);
                index++;
                continue;
            }

            int indent = GetIndent(line);
            // With bulletIndent 0, "  more text" (indent 2) is kept as continuation, while "Next
            // para" at indent 0 ends the list.
            if ((TryParseListItem(line, out int itemIndent, out _, out _, out _) && itemIndent >= bulletIndent) || indent > bulletIndent)
            {
                items.Add(line);
                index++;
            }
            else
            {
                break;
            }
        }

        html.Append(ordered ? "<ol>\r\n" : "<ul>\r\n");
        // This is the second pass. Each item starts at a line that parses as a bullet at exactly
        // bulletIndent. The blank lines and deeper-indented lines after it form its continuation,
        // and any other line is skipped.
        int itemStart = 0;
        while (itemStart < items.Count)
        {
            if (IsBlank(items[itemStart]))
            {
                itemStart++;
                continue;
            }

            if (!TryParseListItem(items[itemStart], out int bullet, out _, out _, out int contentIndex) || bullet != bulletIndent)
            {
                itemStart++;
                continue;
            }

            // contentIndex points past the marker and its one space, so "- item" gives "item" and
            // "10. x" gives "x".
            string first = items[itemStart].Substring(contentIndex);
            List<string> rest = new List<string>();
            itemStart++;
            while (itemStart < items.Count && (IsBlank(items[itemStart]) || GetIndent(items[itemStart]) > bulletIndent))
            {
                rest.Add(items[itemStart]);
                itemStart++;
            }

            html.Append("<li>").Append(FormatInline(first.Trim()));
            // The continuation is rendered only if it has text; trailing blank lines alone add
            // nothing.
            if (rest.Any(line => !IsBlank(line)))
            {
                RenderListItemContinuation(rest, html);
            }

            html.Append("</li>\r\n");
        }

        html.Append(ordered ? "</ol>\r\n" : "</ul>\r\n");
        return index;
    }

    /// <summary>
    /// Decides whether a blank line belongs to the list by applying the collection loop's test to
    /// the next non-blank line. A blank line with only blanks after it ends the list.
    /// </summary>
    private static bool ListContinues(List<string> lines, int index, int bulletIndent)
    {
        for (int next = index + 1; next < lines.Count; next++)
        {
            if (!IsBlank(lines[next]))
            {
                return (TryParseListItem(lines[next], out int itemIndent, out _, out _, out _) && itemIndent >= bulletIndent) || GetIndent(lines[next]) > bulletIndent;
            }
        }

        return false;
    }

    /// <summary>
    /// Removes the smallest indentation shared by the non-blank continuation lines. If any dedented
    /// line is a list item, the lines are rendered as blocks, which gives nested lists; otherwise
    /// they are folded into the item's text. For "- a" followed by "  - b", the continuation
    /// dedents to "- b" and becomes a nested &lt;ul&gt; inside the first &lt;li&gt;.
    /// </summary>
    private static void RenderListItemContinuation(List<string> lines, StringBuilder html)
    {
        int baseIndent = lines.Where(line => !IsBlank(line)).Select(GetIndent).DefaultIfEmpty(0).Min();
        List<string> dedented = lines.Select(line => IsBlank(line) ? string.Empty : line.Length < baseIndent ? line.TrimStart() : line.Substring(baseIndent)).ToList();
        if (dedented.Any(line => TryParseListItem(line, out _, out _, out _, out _)))
        {
            ConvertBlocks(dedented, html);
        }
        else
        {
            // In this branch, breaks between paragraphs inside the item are lost. All non-blank
            // lines become one run of text, separated by single spaces and placed after the first
            // line's text.
            string text = string.Join(' ', dedented.Where(line => !IsBlank(line)).Select(line => line.Trim()));
            if (text.Length > 0)
            {
                html.Append(' ').Append(FormatInline(text));
            }
        }
    }

    /// <summary>
    /// A bullet ('*', '+', '-') or an ordered marker (ASCII digits then '.' or ')') must be
    /// followed by a space, so "-x", "3.x" and a bare "-" are rejected. bulletIndent is the count
    /// of leading spaces even when parsing fails. "  7) go" gives bulletIndent 2, ordered, number 7
    /// and contentIndex 5.
    /// </summary>
    private static bool TryParseListItem(string raw, out int bulletIndent, out bool ordered, out int number, out int contentIndex)
    {
        bulletIndent = GetIndent(raw);
        ordered = false;
        number = 0;
        contentIndex = 0;
        int index = bulletIndent;
        if (index >= raw.Length)
        {
            return false;
        }

        char bullet = raw[index];
        if (bullet == '*' || bullet == '+' || bullet == '-')
        {
            if (index + 1 < raw.Length && raw[index + 1] == ' ')
            {
                contentIndex = index + 2;
                return true;
            }

            return false;
        }

        int digits = 0;
        while (index < raw.Length && char.IsAsciiDigit(raw[index]))
        {
            index++;
            digits++;
        }

        if (digits > 0 && index < raw.Length && (raw[index] == ')' || raw[index] == '.') && index + 1 < raw.Length && raw[index + 1] == ' ')
        {
            ordered = true;
            // Only the marker's digits are parsed; the invariant culture makes the result
            // independent of the current locale.
            number = int.Parse(raw.AsSpan(bulletIndent, digits), CultureInfo.InvariantCulture);
            contentIndex = index + 2;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts one to six '#' followed by a space or the end of the line, so "#tag" and "#######"
    /// are rejected. Closing hashes are removed only when a space separates them from the text or
    /// nothing else remains. "## Title ##" gives "Title", "# C#" keeps "C#", and "###" gives an
    /// empty h3.
    /// </summary>
    private static bool TryParseHeading(string line, out int level, out string text)
    {
        level = 0;
        text = string.Empty;
        int hashes = 0;
        while (hashes < line.Length && line[hashes] == '#')
        {
            hashes++;
        }

        if (hashes < 1 || hashes > 6)
        {
            return false;
        }

        if (hashes < line.Length && line[hashes] != ' ')
        {
            return false;
        }

        level = hashes;
        text = line.Substring(hashes).Trim();
        string withoutClosing = text.TrimEnd('#');
        if (withoutClosing.Length == 0 || withoutClosing.EndsWith(' '))
        {
            text = withoutClosing.TrimEnd();
        }

        return true;
    }

    /// <summary>
    /// An opening fence is three or more '`' or '~'. The whole run is returned, because
    /// RenderFencedCode needs a closing line that starts with the same run. The rest of the line,
    /// trimmed, becomes the language, so "~~~~ py" gives fence "~~~~" and language "py". A backtick
    /// fence whose info text contains a backtick is rejected.
    /// </summary>
    private static bool IsFenceStart(string trimmedLine, out string fenceChar, out string language)
    {
        fenceChar = string.Empty;
        language = string.Empty;
        char marker;
        if (trimmedLine.StartsWith("```", StringComparison.Ordinal))
        {
            marker = '`';
        }
        else if (trimmedLine.StartsWith("~~~", StringComparison.Ordinal))
        {
            marker = '~';
        }
        else
        {
            return false;
        }

        int markerCount = 0;
        while (markerCount < trimmedLine.Length && trimmedLine[markerCount] == marker)
        {
            markerCount++;
        }

        fenceChar = new string(marker, markerCount);
        string rest = trimmedLine.Substring(markerCount).Trim();
        if (marker == '`' && rest.Contains('`', StringComparison.Ordinal))
        {
            return false;
        }

        language = rest;
        return true;
    }

    /// <summary>
    /// Spaces are ignored; then three or more of one character from '-', '*' or '_' make a rule. "-
    /// - -" and "*****" match; "-*-" and "--" do not.
    /// </summary>
    private static bool IsHorizontalRule(string trimmedLine)
    {
        string withoutSpaces = trimmedLine.Replace(" ", string.Empty, StringComparison.Ordinal);
        if (withoutSpaces.Length < 3)
        {
            return false;
        }

        return withoutSpaces.All(character => character == '-') ||
            withoutSpaces.All(character => character == '*') ||
            withoutSpaces.All(character => character == '_');
    }

    /// <summary>
    /// Compares the whole trimmed line with fixed emoticon spellings. The replacement opens a span
    /// with an inline font style and holds the emoji character, but does not close the span; the
    /// caller adds the closing tag. The value set before the switch only satisfies the out
    /// parameter, and the caller does not use it when false is returned.
    /// </summary>
    private static bool MapEmoji(string text, out string replacement)
    {
        replacement = "<span style=\"font-family: AppleColorEmoji\">\U0001F603";
        switch (text.Trim())
        {
            case "(smiley)":
            case ":-)":
                replacement = "<span style=\"font-family: AppleColorEmoji\">\U0001F603";
                return true;
            case "(sad)":
            case ":-(":
                replacement = "<span style=\"font-family: AppleColorEmoji\">\U00002639";
                return true;
            case "(wink)":
            case ";-)":
                replacement = "<span style=\"font-family: AppleColorEmoji\">\U0001F609";
                return true;
        }

        return false;
    }

    /// <summary>
    /// Any whitespace counts, so a line of only spaces or tabs is blank.
    /// </summary>
    private static bool IsBlank(string line)
    {
        return line.Trim().Length == 0;
    }

    /// <summary>
    /// Counts spaces only. Leading tabs were already expanded by ExpandTabs, so any other tab ends
    /// the count.
    /// </summary>
    private static int GetIndent(string line)
    {
        int indent = 0;
        while (indent < line.Length && line[indent] == ' ')
        {
            indent++;
        }

        return indent;
    }

    /// <summary>
    /// Scans left to right. At each character it tries, in order, a backslash escape, a code span,
    /// an image, a link, then emphasis or strike. If none matches, that one character is
    /// HTML-escaped and the scan moves on by one. Escapes come first so "\*" stays literal, and
    /// code spans come before emphasis so "`*x*`" shows its asterisks. Each matcher returns the
    /// HTML and the number of characters it consumed.
    /// </summary>
    private static string FormatInline(string text)
    {
        StringBuilder result = new StringBuilder();
        int index = 0;
        while (index < text.Length)
        {
            char current = text[index];

            // Only characters accepted by IsEscapable lose their backslash; "\a" keeps both
            // characters.
            if (current == '\\' && index + 1 < text.Length && IsEscapable(text[index + 1]))
            {
                result.Append(EscapeHtml(text[index + 1].ToString()));
                index += 2;
                continue;
            }

            if (current == '`' && TryMatchInlineCode(text, index, out string codeSpan, out int codeConsumed))
            {
                result.Append(codeSpan);
                index += codeConsumed;
                continue;
            }

            // An unmatched "![" falls through: the '!' is written as text, and the '[' may still
            // start a link on the next step.
            if (current == '!' && index + 1 < text.Length && text[index + 1] == '[' && TryMatchImage(text, index, out string image, out int imageConsumed))
            {
                result.Append(image);
                index += imageConsumed;
                continue;
            }

            if (current == '[' && TryMatchLink(text, index, out string link, out int linkConsumed))
            {
                result.Append(link);
                index += linkConsumed;
                continue;
            }

            if ((current == '*' || current == '_' || current == '~') && TryMatchDelimitedSpan(text, index, out string span, out int spanConsumed))
            {
                result.Append(span);
                index += spanConsumed;
                continue;
            }

            result.Append(EscapeHtml(current.ToString()));
            index++;
        }

        return result.ToString();
    }

    /// <summary>
    /// Counts the opening run of backticks and looks for a closing run of exactly the same length,
    /// skipping a candidate that is followed by another backtick. The content is escaped but not
    /// formatted. One space is trimmed from each side only when both ends have one and the content
    /// is not all spaces, so "`` a`b ``" gives &lt;code&gt;a`b&lt;/code&gt;. With no closer it
    /// returns false; the caller then writes one backtick as text and tries again at the next
    /// character.
    /// </summary>
    private static bool TryMatchInlineCode(string text, int start, out string html, out int consumed)
    {
        html = string.Empty;
        consumed = 0;
        int ticks = 0;
        while (start + ticks < text.Length && text[start + ticks] == '`')
        {
            ticks++;
        }

        string delimiter = new string('`', ticks);
        int contentStart = start + ticks;
        int end = text.IndexOf(delimiter, contentStart, StringComparison.Ordinal);
        while (end >= 0 && end + ticks < text.Length && text[end + ticks] == '`')
        {
            end = text.IndexOf(delimiter, end + ticks, StringComparison.Ordinal);
        }

        if (end < 0)
        {
            return false;
        }

        string content = text.Substring(contentStart, end - contentStart);
        if (content.Length >= 2 && content.StartsWith(' ') && content.EndsWith(' ') && content.Trim().Length > 0)
        {
            content = content.Substring(1, content.Length - 2);
        }

        html = "<code>" + EscapeHtml(content) + "</code>";
        // consumed covers both backtick runs as well as the content.
        consumed = (end + ticks) - start;
        return true;
    }

    /// <summary>
    /// start + 1 skips the '!' so the bracket parser sees '['; consumed is measured from the '!'.
    /// The label becomes alt text, escaped as an attribute and not formatted.
    /// </summary>
    private static bool TryMatchImage(string text, int start, out string html, out int consumed)
    {
        html = string.Empty;
        consumed = 0;
        if (!TryMatchBracketedLink(text, start + 1, out int labelEnd, out string label, out string url, out int linkEnd))
        {
            return false;
        }

        html = "<img src=\"" + EscapeAttribute(LinkTarget(url)) + "\" alt=\"" + EscapeAttribute(label) + "\">";
        consumed = linkEnd - start;
        return true;
    }

    /// <summary>
    /// Unlike an image's alt text, the label goes through FormatInline, so emphasis and code in
    /// link text are rendered. The target passes through LinkTarget and then attribute escaping.
    /// </summary>
    private static bool TryMatchLink(string text, int start, out string html, out int consumed)
    {
        html = string.Empty;
        consumed = 0;
        if (!TryMatchBracketedLink(text, start, out _, out string label, out string url, out int linkEnd))
        {
            return false;
        }

        html = "<a href=\"" + EscapeAttribute(LinkTarget(url)) + "\">" + FormatInline(label) + "</a>";
        consumed = linkEnd - start;
        return true;
    }

    /// <summary>
    /// Checks for a scheme on a copy with control characters and spaces removed, so "java script:"
    /// or a scheme split by a tab is seen as "javascript". A colon counts as ending a scheme only
    /// if no '/', '?' or '#' comes before it, so "/a:b" and "?q=a:b" have no scheme. A javascript
    /// or vbscript scheme in any letter case gives an empty target. Every other input is returned
    /// unchanged, not the normalized copy.
    /// </summary>
    private static string LinkTarget(string url)
    {
        string normalized = new string(url.Where(character => !char.IsControl(character) && character != ' ').ToArray());
        int colon = normalized.IndexOf(':', StringComparison.Ordinal);
        if (colon > 0 && normalized.IndexOfAny(new[] { '/', '?', '#' }, 0, colon) < 0)
        {
            string scheme = normalized.Substring(0, colon);
            if (scheme.Equals("javascript", StringComparison.OrdinalIgnoreCase) ||
                scheme.Equals("vbscript", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
        }

        return url;
    }

    /// <summary>
    /// Finds the ']' that matches the '[' at start by counting bracket depth, skipping the
    /// character after any backslash. A '(' must follow it directly, and the URL runs to the first
    /// ')' after that, trimmed. For "[a [b]](x) y" at 0, the label is "a [b]", the URL "x" and
    /// consumed is 10. labelEnd and consumed are absolute positions in text, so callers subtract
    /// their own start.
    /// </summary>
    private static bool TryMatchBracketedLink(string text, int start, out int labelEnd, out string label, out string url, out int consumed)
    {
        labelEnd = 0;
        label = string.Empty;
        url = string.Empty;
        consumed = 0;
        if (start >= text.Length || text[start] != '[')
        {
            return false;
        }

        int depth = 0;
        int closingBracket = -1;
        int index;
        for (index = start; index < text.Length; index++)
        {
            if (text[index] == '\\')
            {
                index++;
                continue;
            }

            if (text[index] == '[')
            {
                depth++;
            }
            else if (text[index] == ']')
            {
                depth--;
                if (depth == 0)
                {
                    closingBracket = index;
                    break;
                }
            }
        }

        if (closingBracket < 0 || closingBracket + 1 >= text.Length || text[closingBracket + 1] != '(')
        {
            return false;
        }

        int closingParen = text.IndexOf(')', closingBracket + 2);
        if (closingParen < 0)
        {
            return false;
        }

        labelEnd = closingBracket;
        label = text.Substring(start + 1, closingBracket - (start + 1));
        url = text.Substring(closingBracket + 2, closingParen - (closingBracket + 2)).Trim();
        consumed = closingParen + 1;
        return true;
    }

    /// <summary>
    /// '~' always uses a single tilde for &lt;s&gt;. '*' and '_' give &lt;strong&gt; when doubled
    /// and &lt;em&gt; otherwise; if a doubled marker has no closer, there is no retry with a single
    /// marker. '_' opens only when the character before it is not a letter or digit, so
    /// "snake_case" stays literal.
    /// </summary>
    private static bool TryMatchDelimitedSpan(string text, int start, out string html, out int consumed)
    {
        html = string.Empty;
        consumed = 0;
        char marker = text[start];
        if (marker == '~')
        {
            return TryMatchDelimiter(text, start, "~", "<s>", out html, out consumed);
        }

        bool doubled = start + 1 < text.Length && text[start + 1] == marker;
        if (marker == '_' && !IsMarkerBoundary(text, start))
        {
            return false;
        }

        if (doubled)
        {
            return TryMatchDelimiter(text, start, new string(marker, 2), "<strong>", out html, out consumed);
        }

        return TryMatchDelimiter(text, start, marker.ToString(), "<em>", out html, out consumed);
    }

    /// <summary>
    /// The content must be non-empty and must not start with a space, and a closer right after a
    /// space is skipped; the search then continues after it. For a single '*', the closer must also
    /// not be followed by a letter or digit, so "*a*b* c" gives &lt;em&gt;a*b&lt;/em&gt; then " c".
    /// The content goes through FormatInline, so "**a `c`**" puts code inside strong.
    /// </summary>
    private static bool TryMatchDelimiter(string text, int start, string delimiter, string openTag, out string html, out int consumed)
    {
        html = string.Empty;
        consumed = 0;
        int contentStart = start + delimiter.Length;
        if (contentStart >= text.Length || text[contentStart] == ' ')
        {
            return false;
        }

        int position = contentStart;
        while (position < text.Length)
        {
            int end = text.IndexOf(delimiter, position, StringComparison.Ordinal);
            if (end < 0)
            {
                return false;
            }

            if (end > contentStart && text[end - 1] != ' ')
            {
                if (delimiter == "*" && !IsRightBoundary(text, end))
                {
                    position = end + delimiter.Length;
                    continue;
                }

                string content = text.Substring(contentStart, end - contentStart);
                // The closing tag is derived from the opening tag passed in by
                // TryMatchDelimitedSpan.
                string closeTag = openTag == "<s>" ? "</s>" : openTag == "<strong>" ? "</strong>" : "</em>";
                html = openTag + FormatInline(content) + closeTag;
                consumed = (end + delimiter.Length) - start;
                return true;
            }

            position = end + delimiter.Length;
        }

        return false;
    }

    /// <summary>
    /// The start of the text counts as a boundary, so a '_' at position 0 can open.
    /// </summary>
    private static bool IsMarkerBoundary(string text, int index)
    {
        return !char.IsLetterOrDigit(index == 0 ? ' ' : text[index - 1]);
    }

    /// <summary>
    /// The end of the text counts as a boundary, so a closing '*' at the very end is accepted.
    /// </summary>
    private static bool IsRightBoundary(string text, int index)
    {
        return !char.IsLetterOrDigit(index + 1 >= text.Length ? ' ' : text[index + 1]);
    }

    /// <summary>
    /// These are the characters a backslash can escape in inline text; after any other character
    /// the backslash stays in the output.
    /// </summary>
    private static bool IsEscapable(char character)
    {
        switch (character)
        {
            case '!':
            case '#':
            case '(':
            case ')':
            case '*':
            case '+':
            case '-':
            case '.':
            case '>':
            case '[':
            case '\\':
            case ']':
            case '_':
            case '`':
            case '{':
            case '|':
            case '}':
            case '~':
                return true;
        }

        return false;
    }

    /// <summary>
    /// '&amp;' must be replaced first; replacing it after '&lt;' and '&gt;' would turn the new
    /// "&amp;lt;" into "&amp;amp;lt;". Quotes are left alone, so this output is for element
    /// content, and attributes use EscapeAttribute.
    /// </summary>
    private static string EscapeHtml(string text)
    {
        return text
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);
    }

    /// <summary>
    /// Adds double-quote escaping on top of EscapeHtml for values placed in double-quoted
    /// attributes; single quotes are left unchanged.
    /// </summary>
    private static string EscapeAttribute(string text)
    {
        return EscapeHtml(text).Replace("\"", "&quot;", StringComparison.Ordinal);
    }
}
