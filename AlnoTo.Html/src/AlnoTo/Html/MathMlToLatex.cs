/*
 * Walks an HtmlNode tree depth-first and appends LaTeX into one shared StringBuilder. Translate
 * starts the walk over the math node's children. Render dispatches on each element's name, using
 * Group to brace positional arguments and RenderText to map a few Unicode operator characters.
 * Elements that match no branch just render their children in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Strings;

namespace AlnoTo.Html;

/// <summary>
/// Translates the inner content of a <c>&lt;math&gt;</c> element into LaTeX.
/// Recognises a commonly used subset; unknown elements degrade gracefully by
/// rendering their content. Not a complete MathML implementation.
/// </summary>
public static class MathMlToLatex
{
    /// <summary>
    /// The root node's own name is never examined; only its children are rendered. The final Trim
    /// removes the padding spaces that token branches add at either end.
    /// </summary>
    public static string Translate(HtmlNode mathNode)
    {
        var b = new StringBuilder();
        foreach (var child in mathNode.Children) Render(child, b);
        return b.ToString().Trim();
    }

    private static void Render(HtmlNode n, StringBuilder b)
    {
        // Text nodes go through the character mapping. Node kinds other than text and element
        // produce no output.
        if (n.Kind == HtmlNodeKind.Text) { b.Append(RenderText(n.Text)); return; }
        if (n.Kind != HtmlNodeKind.Element) return;

        // Names are compared with ==, an exact, ordinal and case-sensitive match against the table
        // strings.
        string? name = n.Name;
        if (name == StringTable.CachedString4474()
            || name == StringTable.CachedString4475()
            || name == StringTable.CachedString4476()
            || name == StringTable.CachedString4477())
        {
            // Only direct text children are collected and trimmed, and nested elements are
            // dropped. The surrounding spaces keep adjacent tokens separated in the output.
            b.Append(' ').Append(RenderText(TextOf(n))).Append(' ');
        }
        else if (name == StringTable.CachedString4485()
            || name == StringTable.CachedString4481()
            || name == StringTable.CachedString4482())
        {
            // These elements are transparent: their children are rendered in place with no added
            // grouping.
            foreach (var c in n.Children) Render(c, b);
        }
        else if (name == StringTable.CachedString4478())
        {
            // Arguments are picked by position among element children only, so whitespace text
            // between them does not shift the indexes. A missing argument is null, and Group still
            // emits empty braces for it; with one child the output is the prefix, then {a}{}.
            var kids = KeepMeaningful(n);
            b.Append(StringTable.CachedString4488());
            Group(kids.ElementAtOrDefault(0), b);
            Group(kids.ElementAtOrDefault(1), b);
        }
        else if (name == StringTable.CachedString4483())
        {
            // With element children x and 2, this gives {x}^{2}.
            var kids = KeepMeaningful(n);
            Group(kids.ElementAtOrDefault(0), b);
            b.Append('^');
            Group(kids.ElementAtOrDefault(1), b);
        }
        else if (name == StringTable.CachedString4484())
        {
            var kids = KeepMeaningful(n);
            Group(kids.ElementAtOrDefault(0), b);
            b.Append('_');
            Group(kids.ElementAtOrDefault(1), b);
        }
        else if (name == StringTable.CachedString4486())
        {
            // The three element children are taken as base, lower and upper: {a}_{b}^{c}.
            var kids = KeepMeaningful(n);
            Group(kids.ElementAtOrDefault(0), b);
            b.Append('_');
            Group(kids.ElementAtOrDefault(1), b);
            b.Append('^');
            Group(kids.ElementAtOrDefault(2), b);
        }
        else if (name == StringTable.CachedString4479())
        {
            // Every child, including text, is rendered between the table prefix and the closing
            // brace.
            b.Append(StringTable.CachedString4489());
            foreach (var c in n.Children) Render(c, b);
            b.Append('}');
        }
        else if (name == StringTable.CachedString4480())
        {
            // The second element child is emitted before the first. Unlike Group, an absent child
            // here produces nothing, not empty braces.
            var kids = KeepMeaningful(n);
            b.Append(StringTable.CachedString4490());
            RenderIfPresent(kids.ElementAtOrDefault(1), b);
            b.Append(StringTable.CachedString4491());
            RenderIfPresent(kids.ElementAtOrDefault(0), b);
            b.Append('}');
        }
        else if (name == StringTable.CachedString4487())
        {
            b.Append(StringTable.CachedString4492());
            foreach (var c in n.Children) Render(c, b);
            b.Append(StringTable.CachedString4493());
        }
        else
        {
            foreach (var c in n.Children) Render(c, b);
        }
    }

    /// <summary>
    /// Braces are emitted even for a null node, so the argument count after a command stays intact.
    /// </summary>
    private static void Group(HtmlNode? node, StringBuilder b)
    {
        b.Append('{');
        RenderIfPresent(node, b);
        b.Append('}');
    }

    private static void RenderIfPresent(HtmlNode? node, StringBuilder b)
    {
        if (node is null) return;
        Render(node, b);
    }

    /// <summary>
    /// Text children are dropped whether or not they are only whitespace.
    /// </summary>
    private static List<HtmlNode> KeepMeaningful(HtmlNode n)
        => [.. n.Children.Where(c => c.Kind == HtmlNodeKind.Element)];

    /// <summary>
    /// Only direct text children count; text inside nested elements is ignored.
    /// </summary>
    private static string TextOf(HtmlNode n)
    {
        var b = new StringBuilder();
        foreach (var c in n.Children)
        {
            if (c.Kind == HtmlNodeKind.Text) b.Append(c.Text);
        }
        return b.ToString().Trim();
    }

    /// <summary>
    /// The invisible operators U+2061–U+2063 are dropped, the Unicode minus sign becomes an ASCII
    /// hyphen, and the other listed symbols become table strings. All remaining characters pass
    /// through unchanged.
    /// </summary>
    private static string RenderText(string t)
    {
        var b = new StringBuilder(t.Length);
        foreach (char c in t)
        {
            switch (c)
            {
                case '\u2061': case '\u2062': case '\u2063': continue; // invisible operators
                case '−':  b.Append('-'); break;
                case '×':  b.Append(StringTable.CachedString4494()); break;
                case '·': case '⋅': b.Append(StringTable.CachedString4495()); break;
                case '≤':  b.Append(StringTable.CachedString4496()); break;
                case '≥':  b.Append(StringTable.CachedString4497()); break;
                case '≠':  b.Append(StringTable.CachedString4498()); break;
                case '±':  b.Append(StringTable.CachedString4499()); break;
                default:   b.Append(c); break;
            }
        }
        return b.ToString();
    }
}
