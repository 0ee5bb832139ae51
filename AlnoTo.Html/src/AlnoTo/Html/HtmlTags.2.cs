namespace AlnoTo.Html;

/// <summary>
/// Classification of HTML element tags (WHATWG HTML Living Standard):
/// special elements, the implied end tag set, and closure rules.
/// </summary>
public static class HtmlTags
{
    /// <summary>
    /// Void elements: no children and no end tag.
    /// </summary>
    public static readonly HashSet<string> Void = new(StringComparer.Ordinal)
    {
        "area", "base", "basefont", "bgsound", "br", "col", "embed", "frame",
        "hr", "img", "input", "keygen", "link", "meta", "param", "source",
        "track", "wbr"
    };

    /// <summary>
    /// Raw text elements: content is consumed up to the matching end tag
    /// without any markup parsing.
    /// </summary>
    public static readonly HashSet<string> RawText = new(StringComparer.Ordinal)
    {
        "script", "style", "xmp", "iframe", "noembed", "noframes"
    };

    /// <summary>
    /// Escapable raw text elements: raw text, with character references
    /// still recognized.
    /// </summary>
    public static readonly HashSet<string> EscapableRawText = new(StringComparer.Ordinal)
    {
        "textarea", "title"
    };

    /// <summary>
    /// Elements that never render text: always invisible.
    /// </summary>
    public static readonly HashSet<string> Invisible = new(StringComparer.Ordinal)
    {
        "script", "style", "head", "title", "template", "noscript",
        "meta", "link", "base"
    };

    /// <summary>
    /// Elements that are only valid inside the document head; encountering a
    /// normal flow element ends the head.
    /// </summary>
    public static readonly HashSet<string> HeadOnly = new(StringComparer.Ordinal)
    {
        "base", "basefont", "bgsound", "link", "meta", "noscript", "script",
        "style", "template", "title"
    };

    /// <summary>
    /// The HTML "special" paragraph-closing set: when one of these elements
    /// starts, an open &lt;p&gt; element is implicitly closed first.
    /// </summary>
    public static readonly HashSet<string> ClosesParagraph = new(StringComparer.Ordinal)
    {
        "address", "article", "aside", "blockquote", "center", "details", "dialog",
        "dir", "div", "dl", "fieldset", "figcaption", "figure", "footer", "form",
        "h1", "h2", "h3", "h4", "h5", "h6", "header", "hgroup", "hr", "listing",
        "main", "menu", "nav", "ol", "p", "plaintext", "pre", "search", "section",
        "summary", "table", "ul", "xmp",
        "li", "dd", "dt", "tr", "td", "th", "thead", "tbody", "tfoot", "caption", "colgroup"
    };

    /// <summary>
    /// Heading elements at each level.
    /// </summary>
    public static readonly HashSet<string> Headings = new(StringComparer.Ordinal)
    {
        "h1", "h2", "h3", "h4", "h5", "h6"
    };

    /// <summary>
    /// Table structure elements handled by the table layout path.
    /// </summary>
    public static readonly HashSet<string> TableSections = new(StringComparer.Ordinal)
    {
        "thead", "tbody", "tfoot"
    };

    /// <summary>
    /// True for void elements.
    /// </summary>
    public static bool IsVoid(string name)
    {
        // All the sets here compare ordinally, so lookups are case-sensitive and names must
        // already be lowercase: "br" is void, "BR" is not. The tokenizer lowercases tag names for
        // this reason. Some names sit in more than one set; "script", for example, is in RawText,
        // Invisible and HeadOnly.
        return Void.Contains(name);
    }

    /// <summary>
    /// True for elements whose content never renders text.
    /// </summary>
    public static bool IsInvisible(string name)
    {
        // "script" and "style" are in both this set and RawText. Their raw content comes out as
        // text tokens, so a consumer has to apply this check to drop it.
        return Invisible.Contains(name);
    }

    /// <summary>
    /// The block-level element set used for hit testing.
    /// </summary>
    public static readonly HashSet<string> Block = new(StringComparer.Ordinal)
    {
        "address", "article", "aside", "blockquote", "center", "dd", "details",
        "dialog", "dir", "div", "dl", "dt", "fieldset", "figcaption", "figure",
        "footer", "form", "h1", "h2", "h3", "h4", "h5", "h6", "header", "hgroup",
        "hr", "li", "main", "menu", "nav", "ol", "p", "pre", "section", "summary",
        "table", "ul", "body", "html", "caption", "tr", "td", "th", "thead",
        "tbody", "tfoot", "colgroup", "col", "option", "optgroup", "legend",
        "noscript"
    };

    /// <summary>
    /// True for block-level elements eligible for hit testing.
    /// </summary>
    public static bool IsBlock(string name)
    {
        // Unlike ClosesParagraph, this set also holds "body", "html", "option", "legend" and the
        // void "col". Hit testing and paragraph closing do not share one list.
        return Block.Contains(name);
    }

    /// <summary>
    /// Implied end tag rules: when an element of the key starts, an open
    /// element of a listed name is implicitly closed first
    /// (e.g. &lt;li&gt; closes an open &lt;li&gt;, &lt;tr&gt; closes an open &lt;td&gt;).
    /// </summary>
    public static readonly Dictionary<string, HashSet<string>> ImplicitlyCloses = new(StringComparer.Ordinal)
    {
        ["li"] = new(StringComparer.Ordinal) { "li", "p" },
        ["dt"] = new(StringComparer.Ordinal) { "dt", "dd", "p" },
        ["dd"] = new(StringComparer.Ordinal) { "dt", "dd", "p" },
        ["option"] = new(StringComparer.Ordinal) { "option" },
        ["optgroup"] = new(StringComparer.Ordinal) { "option", "optgroup" },
        ["tr"] = new(StringComparer.Ordinal) { "td", "th", "tr", "p", "caption", "colgroup" },
        ["td"] = new(StringComparer.Ordinal) { "td", "th", "p", "colgroup" },
        ["th"] = new(StringComparer.Ordinal) { "td", "th", "p", "colgroup" },
        ["thead"] = new(StringComparer.Ordinal) { "td", "th", "tr", "thead", "tbody", "tfoot", "caption", "colgroup", "p" },
        ["tbody"] = new(StringComparer.Ordinal) { "td", "th", "tr", "thead", "tbody", "tfoot", "caption", "colgroup", "p" },
        ["tfoot"] = new(StringComparer.Ordinal) { "td", "th", "tr", "thead", "tbody", "tfoot", "caption", "colgroup", "p" },
        ["caption"] = new(StringComparer.Ordinal) { "td", "th", "tr", "thead", "tbody", "tfoot", "caption", "colgroup", "p" },
        ["colgroup"] = new(StringComparer.Ordinal) { "td", "th", "tr", "thead", "tbody", "tfoot", "caption", "colgroup", "p" }
    };

    /// <summary>
    /// Heading level (1-6) for an h1-h6 element name, or 0 for others.
    /// </summary>
    public static int HeadingLevel(string name)
    {
        // Exactly two lowercase characters are required: "h3" gives '3' - '0' = 3, while "H3",
        // "h7", "h10" and "" all give 0. The length check runs first, so indexing cannot go out of
        // range.
        return name.Length == 2 && name[0] == 'h' && name[1] is >= '1' and <= '6'
            ? name[1] - '0'
            : 0;
    }
}
