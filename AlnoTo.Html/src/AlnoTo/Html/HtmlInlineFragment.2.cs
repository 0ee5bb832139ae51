/*
 * Parses HTML into a node tree, then walks it recursively, carrying the inline format, the current
 * block kind and the enclosing list kind. Block-level elements flush the builder before and after
 * their content, so each becomes its own paragraph. The builder collapses whitespace, merges
 * adjacent characters of equal format into one run, trims trailing spaces and discards paragraphs
 * that end up empty.
 */
using System.Text;

namespace AlnoTo.Html;

/// <summary>
/// A styled text run inside an imported fragment.
/// </summary>
public sealed record HtmlFragmentRun(string Text, bool Bold, bool Italic, bool Underline);

/// <summary>
/// A paragraph-level block of an imported fragment.
/// </summary>
public sealed record HtmlFragmentParagraph(HtmlFragmentBlockKind Kind, IReadOnlyList<HtmlFragmentRun> Runs)
{
    public string Text => string.Concat(this.Runs.Select(r => r.Text));
}

/// <summary>
/// Formatted (block-level) HTML-to-paragraphs conversion producing bold / italic / underline text runs,
/// built on top of the <see cref="HtmlNode"/> tree.
/// </summary>
public static class HtmlInlineFragment
{
    public static IReadOnlyList<HtmlFragmentParagraph> Read(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return [];
        // Parse findings go into a throwaway collector and are not reported.
        HtmlNode root = HtmlParser.Parse(html, HtmlLimits.Default, new HtmlFindingCollector());
        var builder = new ParagraphBuilder();
        // The root starts with all format flags off, the plain paragraph kind and no list.
        Walk(root, default, HtmlFragmentBlockKind.Paragraph, null, builder);
        // The final flush emits trailing text that no block element closed.
        builder.Flush();
        return builder.Result;
    }

    private readonly record struct Format(bool Bold, bool Italic, bool Underline);

    private sealed class ParagraphBuilder
    {
        private readonly List<(StringBuilder Text, Format Format)> _runs = [];
        /// <summary>
        /// Taken from the first character accepted into an empty paragraph, so text before any
        /// block element decides the kind.
        /// </summary>
        private HtmlFragmentBlockKind _kind = HtmlFragmentBlockKind.Paragraph;
        /// <summary>
        /// Starting as true drops leading whitespace in every paragraph.
        /// </summary>
        private bool _lastWasSpace = true;

        public List<HtmlFragmentParagraph> Result { get; } = [];

        public void Append(string text, Format format, HtmlFragmentBlockKind kind)
        {
            foreach (char ch in text)
            {
                // Only these five characters count as whitespace; others, such as a non-breaking
                // space, are kept as they are.
                bool whitespace = ch is ' ' or '\t' or '\n' or '\r' or '\f';
                char emitted = whitespace ? ' ' : ch;
                // The flag is shared across runs, so "a \n  b" becomes "a b" even when the spaces
                // sit in differently formatted runs.
                if (whitespace && this._lastWasSpace)
                    continue;
                if (this._runs.Count == 0)
                    this._kind = kind;
                // A change of format opens a new run, even for a lone space.
                if (this._runs.Count == 0 || this._runs[^1].Format != format)
                    this._runs.Add((new StringBuilder(), format));
                this._runs[^1].Text.Append(emitted);
                this._lastWasSpace = whitespace;
            }
        }

        public void Flush()
        {
            while (this._runs.Count > 0)
            {
                StringBuilder last = this._runs[^1].Text;
                // Trailing spaces are stripped across runs, and runs left empty are removed. For
                // example, "Hi " bold followed by " " plain leaves one bold run "Hi".
                while (last.Length > 0 && last[^1] == ' ')
                    last.Length--;
                if (last.Length > 0)
                    break;
                this._runs.RemoveAt(this._runs.Count - 1);
            }

            if (this._runs.Count > 0)
            {
                this.Result.Add(new HtmlFragmentParagraph(this._kind,
                    [.. this._runs.Select(r => new HtmlFragmentRun(r.Text.ToString(), r.Format.Bold, r.Format.Italic, r.Format.Underline))]));
            }

            this._runs.Clear();
            // The reset lets the next paragraph take its kind from its first character.
            this._kind = HtmlFragmentBlockKind.Paragraph;
            this._lastWasSpace = true;
        }
    }

    /// <summary>
    /// Only text and element nodes contribute; any other node kind is skipped.
    /// </summary>
    private static void Walk(HtmlNode node, Format format, HtmlFragmentBlockKind kind, HtmlFragmentBlockKind? listKind, ParagraphBuilder builder)
    {
        foreach (HtmlNode child in node.Children)
        {
            switch (child.Kind)
            {
                case HtmlNodeKind.Text:
                    builder.Append(child.Text, format, kind);
                    break;
                case HtmlNodeKind.Element:
                    WalkElement(child, format, kind, listKind, builder);
                    break;
            }
        }
    }

    /// <summary>
    /// Tag names only switch flags on. Style declarations are then applied in order, so a later one
    /// wins. An unmatched font-style value clears italic, and a text-decoration without
    /// "underline", such as "none" on a `u`, clears underline.
    /// </summary>
    private static Format Styled(HtmlNode element, Format format)
    {
        switch (element.Name)
        {
            case "b" or "strong":
                format = format with { Bold = true };
                break;
            case "i" or "em" or "cite" or "dfn" or "var":
                format = format with { Italic = true };
                break;
            case "u" or "ins":
                format = format with { Underline = true };
                break;
        }

        if (!element.Attributes.TryGetValue("style", out string? style) || string.IsNullOrWhiteSpace(style))
            return format;

        foreach (string declaration in style.Split(';'))
        {
            int colon = declaration.IndexOf(':', StringComparison.Ordinal);
            // A declaration without a colon, or with nothing before it, is skipped.
            if (colon <= 0)
                continue;
            string property = declaration[..colon].Trim().ToLowerInvariant();
            string value = declaration[(colon + 1)..].Replace("!important", string.Empty, StringComparison.OrdinalIgnoreCase).Trim().ToLowerInvariant();
            switch (property)
            {
                case "font-weight":
                    if (value == "bold" || value == "bolder")
                        format = format with { Bold = true };
                    else if (value == "normal" || value == "lighter")
                        format = format with { Bold = false };
                    else if (int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int weight))
                        format = format with { Bold = weight >= 600 };
                    break;
                case "font-style":
                    format = format with { Italic = value.StartsWith("italic", StringComparison.Ordinal) || value.StartsWith("oblique", StringComparison.Ordinal) };
                    break;
                case "text-decoration" or "text-decoration-line":
                    format = format with { Underline = value.Contains("underline", StringComparison.Ordinal) };
                    break;
            }
        }

        return format;
    }

    private static void WalkElement(HtmlNode element, Format format, HtmlFragmentBlockKind kind, HtmlFragmentBlockKind? listKind, ParagraphBuilder builder)
    {
        switch (element.Name)
        {
            // The whole subtree is skipped, text included.
            case "script" or "style" or "title" or "head" or "template" or "noscript":
                return; // never becomes document text
            // A line break only ends the current paragraph. The following text starts a new one,
            // whose kind comes from its first character.
            case "br":
                builder.Flush();
                return;
            case "td" or "th":
                // Padding spaces keep the text of adjacent cells apart; extra spaces collapse in
                // `Append`. The padding uses the outer format, not the cell's own style.
                builder.Append(" ", format, kind);
                Walk(element, Styled(element, format), kind, listKind, builder);
                builder.Append(" ", format, kind);
                return;
            case "ul":
                builder.Flush();
                // Lists keep the current block kind and only set the kind their `li` children will
                // use. A nested list overrides it for its own items.
                Walk(element, Styled(element, format), kind, HtmlFragmentBlockKind.BulletItem, builder);
                builder.Flush();
                return;
            case "ol":
                builder.Flush();
                Walk(element, Styled(element, format), kind, HtmlFragmentBlockKind.NumberedItem, builder);
                builder.Flush();
                return;
        }

        HtmlFragmentBlockKind? blockKind = element.Name switch
        {
            "h1" => HtmlFragmentBlockKind.Heading1,
            "h2" => HtmlFragmentBlockKind.Heading2,
            "h3" or "h4" or "h5" or "h6" => HtmlFragmentBlockKind.Heading3,
            "li" => listKind ?? HtmlFragmentBlockKind.BulletItem,
            "tr" or "dl" or "dt" or "dd" or "p" or "div" or "pre" or "nav" or "blockquote" or "figcaption" or "table" or "aside"
                or "section" or "article" or "address" or "header" or "footer" or "figure" or "main" or "body" or "html" => kind,
            _ => null,
        };

        if (blockKind is { } flushed)
        {
            builder.Flush();
            Walk(element, Styled(element, format), flushed, listKind, builder);
            builder.Flush();
        }
        else
        {
            // Inline and unknown elements add their text to the current paragraph, with only the
            // format changed.
            Walk(element, Styled(element, format), kind, listKind, builder);
        }
    }
}
