/*
 * Turns an HTML string into a list of paragraphs. Each paragraph has a block kind and runs of text
 * that carry bold, italic and underline flags. Read parses the markup and walks the tree
 * recursively: Walk passes text to the builder, Element decides per tag whether to skip, break or
 * open a block, and AddStyle works out the formatting from the tag and its inline style. All text
 * goes into one ParagraphBuilder. Block boundaries call Flush before and after their content, and
 * a last Flush after the walk emits any trailing text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Strings;

namespace AlnoTo.Html;

public static class HtmlInlineFragment
{
    /// <summary>
    /// Record-struct equality compares all three flags, and the builder uses that to decide whether
    /// text joins the current run or starts a new one.
    /// </summary>
    private readonly record struct InlineStyle(
        bool IsBold,
        bool IsItalic,
        bool IsUnderline);

    private sealed class ParagraphBuilder
    {
        private readonly List<(StringBuilder Text, InlineStyle Formatting)> segments = [];
        /// <summary>
        /// Starting true drops leading whitespace from every paragraph. The flag is not reset
        /// between AddText calls, so whitespace that spans two text nodes still collapses to a
        /// single space.
        /// </summary>
        private bool lastWasSpace = true;
        private HtmlFragmentBlockKind kind = HtmlFragmentBlockKind.Paragraph;
        private readonly List<HtmlFragmentParagraph> result = [];

        public List<HtmlFragmentParagraph> GetParagraphs() => result;

        public void AddText(string text, InlineStyle formatting, HtmlFragmentBlockKind blockKind)
        {
            foreach (var character in text)
            {
                var isSpace = character is ' ' or '\t' or '\r' or '\n' or '\f';

                if (isSpace && lastWasSpace)
                {
                    continue;
                }

                // The paragraph's kind comes from the block kind of the first kept character.
                // Later text added before a Flush does not change it.
                if (segments.Count == 0)
                {
                    kind = blockKind;
                }

                // A new run starts only when the formatting differs from the last run. For
                // example, plain "a" followed by bold "b" gives two runs, while two plain text
                // nodes share one run.
                if (segments.Count == 0 ||
                    segments[^1].Formatting != formatting)
                {
                    segments.Add((new StringBuilder(), formatting));
                }

                // Any whitespace character is stored as a single ' '. For example, "a \n\t b"
                // becomes "a b".
                segments[^1].Text.Append(isSpace ? ' ' : character);
                lastWasSpace = isSpace;
            }
        }

        public void Flush()
        {
            // Trailing spaces are trimmed from the end, and any run that becomes empty is removed.
            // For example, the runs "Hi " and a bold " " become just "Hi".
            while (segments.Count > 0)
            {
                var text = segments[^1].Text;

                while (text.Length > 0 && text[^1] == ' ')
                {
                    text.Length--;
                }

                if (text.Length > 0)
                {
                    break;
                }

                segments.RemoveAt(segments.Count - 1);
            }

            // A paragraph is added only when some text remains. Repeated breaks or empty blocks
            // therefore never create empty paragraphs.
            if (segments.Count > 0)
            {
                result.Add(new(
                    kind,
                    [.. segments.Select(static segment => new HtmlFragmentRun(
                        segment.Text.ToString(),
                        segment.Formatting.IsBold,
                        segment.Formatting.IsItalic,
                        segment.Formatting.IsUnderline))]));
            }

            // The builder is reset for the next paragraph, and the collected results are kept.
            segments.Clear();
            kind = HtmlFragmentBlockKind.Paragraph;
            lastWasSpace = true;
        }
    }

    public static IReadOnlyList<HtmlFragmentParagraph> Read(string? html)
    {
        // Null, empty or whitespace-only input returns an empty list without parsing.
        if (string.IsNullOrWhiteSpace(html))
        {
            return [];
        }

        var root = HtmlParser.Parse(html, HtmlLimits.Default, new HtmlFindingCollector());
        var builder = new ParagraphBuilder();
        // The walk starts with all flags false, the Paragraph kind and no enclosing list.
        Walk(root, default, HtmlFragmentBlockKind.Paragraph, null, builder);
        // This final flush emits text that no block boundary has closed.
        builder.Flush();

        return builder.GetParagraphs();
    }

    private static void Walk(
        HtmlNode node,
        InlineStyle formatting,
        HtmlFragmentBlockKind blockKind,
        HtmlFragmentBlockKind? listKind,
        ParagraphBuilder builder)
    {
        // Only text and element children produce output, and other node kinds are ignored.
        foreach (var child in node.Children)
        {
            switch (child.Kind)
            {
                case HtmlNodeKind.Text:
                    builder.AddText(child.Text, formatting, blockKind);
                    break;

                case HtmlNodeKind.Element:
                    Element(child, formatting, blockKind, listKind, builder);
                    break;
            }
        }
    }

    private static void Element(
        HtmlNode node,
        InlineStyle formatting,
        HtmlFragmentBlockKind blockKind,
        HtmlFragmentBlockKind? listKind,
        ParagraphBuilder builder)
    {
        switch (node.Name)
        {
            // The element is dropped together with all of its text.
            case "script":
            case "style":
                return;

            // Tag names returned by the string table are also dropped together with their content.
            case var skipped when skipped == StringTable.GetString4316() ||
                                  skipped == StringTable.GetString57() ||
                                  skipped == StringTable.GetString56() ||
                                  skipped == StringTable.GetString4317():
                return;

            // A break ends the current paragraph, so the text after it starts a new paragraph with
            // a fresh block kind.
            case "br":
                builder.Flush();
                return;

            // Spaces around the cell keep adjacent cells' text apart, and whitespace collapsing
            // keeps this to one space.
            case "td":
            case "th":
                // The separator spaces use the outer formatting, not the cell's own tag or style.
                builder.AddText(" ", formatting, blockKind);
                Walk(node, AddStyle(node, formatting), blockKind, listKind, builder);
                builder.AddText(" ", formatting, blockKind);
                return;

            // A list closes the surrounding paragraph and keeps the inherited block kind. It
            // records the list kind for nested li elements, which read it to choose their bullet
            // or numbered kind.
            case "ul":
                builder.Flush();
                Walk(node, AddStyle(node, formatting), blockKind, HtmlFragmentBlockKind.BulletItem, builder);
                builder.Flush();
                return;

            case "ol":
                builder.Flush();
                Walk(node, AddStyle(node, formatting), blockKind, HtmlFragmentBlockKind.NumberedItem, builder);
                builder.Flush();
                return;
        }

        // An li outside any list becomes a BulletItem. The generic containers keep the inherited
        // block kind, so a div inside an h2 still produces Heading2 paragraphs. Only the heading
        // names set a kind of their own.
        HtmlFragmentBlockKind? nextBlockKind = node.Name switch
        {
            "h1" => HtmlFragmentBlockKind.Heading1,
            "h2" => HtmlFragmentBlockKind.Heading2,
            "h3" => HtmlFragmentBlockKind.Heading3,

            var heading when heading == StringTable.GetString4326() ||
                             heading == StringTable.GetString4327() ||
                             heading == StringTable.GetString4328() => HtmlFragmentBlockKind.Heading3,

            "li" => listKind ?? HtmlFragmentBlockKind.BulletItem,

            "p" or
            "div" or
            "article" or
            "section" or
            "header" or
            "footer" or
            "blockquote" or
            "pre" => blockKind,

            var block when block == StringTable.GetString4330() ||
                           block == StringTable.GetString4331() ||
                           block == StringTable.GetString4332() ||
                           block == StringTable.GetString4333() ||
                           block == StringTable.GetString4336() ||
                           block == StringTable.GetString4338() ||
                           block == StringTable.GetString198() ||
                           block == StringTable.GetString4339() ||
                           block == StringTable.GetString4342() ||
                           block == StringTable.GetString4345() ||
                           block == StringTable.GetString4346() ||
                           block == StringTable.GetString4347() ||
                           block == StringTable.GetString32() => blockKind,

            _ => null
        };

        // Each block element closes the paragraph before it and closes its own content afterwards,
        // so that content gets separate paragraphs.
        if (nextBlockKind is not null)
        {
            builder.Flush();
            Walk(node, AddStyle(node, formatting), nextBlockKind.Value, listKind, builder);
            builder.Flush();
            return;
        }

        // Inline and unknown elements pass their text through, only adding their own formatting.
        Walk(node, AddStyle(node, formatting), blockKind, listKind, builder);
    }

    private static InlineStyle AddStyle(HtmlNode node, InlineStyle formatting)
    {
        // The tag's flag is applied first, so the element's inline style can override it.
        formatting = node.Name switch
        {
            "b" or
            "strong" => formatting with
            {
                IsBold = true
            },

            "i" or
            "em" or
            "dfn" or
            "var" => formatting with
            {
                IsItalic = true
            },

            var italic when italic == StringTable.GetString4350() => formatting with
            {
                IsItalic = true
            },

            "u" => formatting with
            {
                IsUnderline = true
            },

            var underline when underline == StringTable.GetString4353() => formatting with
            {
                IsUnderline = true
            },

            _ => formatting
        };

        // Without a non-blank style attribute, only the tag-based formatting applies.
        if (!node.Attributes.TryGetValue("style", out var style) ||
            string.IsNullOrWhiteSpace(style))
        {
            return formatting;
        }

        // Declarations are applied in order, so a later declaration for the same property wins.
        foreach (var declaration in style.Split(';'))
        {
            var colon = declaration.IndexOf(':', StringComparison.Ordinal);

            // A declaration is skipped if it has no colon or nothing before the colon, such as
            // ":bold".
            if (colon <= 0)
            {
                continue;
            }

            var property = declaration[..colon]
                .Trim()
                .ToLowerInvariant();

            // For example, "font-weight: 700 !IMPORTANT" gives the property "font-weight" and the
            // value "700".
            var value = declaration[(colon + 1)..]
                .Replace("!important", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim()
                .ToLowerInvariant();

            switch (property)
            {
                case "font-style":
                    // Every font-style value sets the flag, so "normal" clears italic even inside
                    // an i element.
                    formatting = formatting with
                    {
                        IsItalic = value.StartsWith("italic", StringComparison.Ordinal) ||
                                   value.StartsWith("oblique", StringComparison.Ordinal)
                    };
                    break;

                case "font-weight":
                    // Keywords set or clear bold, while numeric weights compare against 600: "700"
                    // is bold and "400" is not. Values such as "600.5" or "+700" fail to parse and
                    // leave the flag unchanged.
                    if (value is "bold" or "bolder")
                    {
                        formatting = formatting with
                        {
                            IsBold = true
                        };
                    }
                    else if (value == StringTable.GetString208() ||
                             value == StringTable.GetString211())
                    {
                        formatting = formatting with
                        {
                            IsBold = false
                        };
                    }
                    else if (int.TryParse(value, NumberStyles.None,
                                 CultureInfo.InvariantCulture, out var weight))
                    {
                        formatting = formatting with
                        {
                            IsBold = weight >= 600
                        };
                    }
                    break;

                case "text-decoration":
                case "text-decoration-line":
                    // Every value sets the flag, so "none" clears underline inherited from a u
                    // element, while "underline overline" keeps it.
                    formatting = formatting with
                    {
                        IsUnderline = value.Contains("underline", StringComparison.Ordinal)
                    };
                    break;
            }
        }

        return formatting;
    }
}
