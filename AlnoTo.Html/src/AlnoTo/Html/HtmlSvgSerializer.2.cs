namespace AlnoTo.Html;

/// <summary>
/// Serializes an SVG subtree with foreign-content output rules: the root svg element
/// gets the SVG namespace, an element without content is self-closing, and the names
/// that are case sensitive in SVG (<c>viewBox</c>, <c>preserveAspectRatio</c>,
/// <c>linearGradient</c> …) are written back in their original case.
/// </summary>
public static class HtmlSvgSerializer
{
    /// <summary>Lowercase SVG element names and their case-sensitive form.</summary>
    private static readonly Dictionary<string, string> ElementCase = new(StringComparer.Ordinal)
    {
        ["lineargradient"] = "linearGradient",
        ["radialgradient"] = "radialGradient",
        ["clippath"] = "clipPath",
        ["textpath"] = "textPath",
        ["foreignobject"] = "foreignObject",
    };

    /// <summary>
    /// Lowercase SVG attribute names and their case-sensitive form, used both when parsing and when
    /// writing.
    /// </summary>
    private static readonly Dictionary<string, string> AttributeCase = new(StringComparer.Ordinal)
    {
        ["viewbox"] = "viewBox",
        ["preserveaspectratio"] = "preserveAspectRatio",
        ["gradienttransform"] = "gradientTransform",
        ["gradientunits"] = "gradientUnits",
        ["spreadmethod"] = "spreadMethod",
        ["clippathunits"] = "clipPathUnits",
        ["patterntransform"] = "patternTransform",
        ["patternunits"] = "patternUnits",
    };

    private const string SvgNamespace = "http://www.w3.org/2000/svg";

    /// <summary>Restores the foreign-content case on a lowercase element name.</summary>
    internal static string AdjustSvgElementName(string lower) =>
        ElementCase.GetValueOrDefault(lower, lower);

    /// <summary>Restores the foreign-content case on a lowercase attribute name.</summary>
    internal static string AdjustSvgAttributeName(string lower) =>
        AttributeCase.GetValueOrDefault(lower, lower);

    /// <summary>Serializes one svg element (and all of its children) as XHTML fragment text.</summary>
    public static string Serialize(HtmlNode svg)
    {
        var sb = new System.Text.StringBuilder();
        WriteElement(svg, sb, isRoot: true);
        return sb.ToString();
    }

    private static void WriteElement(HtmlNode node, System.Text.StringBuilder sb, bool isRoot)
    {
        // The parser already stores adjusted names, which pass through unchanged; this lookup also
        // adjusts nodes that still carry the lowercase form.
        string name = ElementCase.GetValueOrDefault(node.Name, node.Name);
        sb.Append('<').Append(name);

        // Only the root gets the namespace, and an xmlns it already has is kept rather than
        // written twice.
        if (isRoot && !node.Attributes.ContainsKey("xmlns"))
        {
            sb.Append(" xmlns=\"").Append(SvgNamespace).Append('"');
        }

        foreach ((string key, string value) in node.Attributes)
        {
            string attributeName = key.StartsWith("xlink:", StringComparison.Ordinal)
                ? key["xlink:".Length..]
                : AttributeCase.GetValueOrDefault(key, key);
            sb.Append(' ').Append(attributeName).Append("=\"").Append(
                EscapeAttribute(value)).Append('"');
        }

        // Only element and text children count as content; children of other kinds are neither
        // counted nor written.
        int contentCount = 0;
        foreach (HtmlNode child in node.Children)
        {
            if (child.Kind is HtmlNodeKind.Element or HtmlNodeKind.Text)
            {
                contentCount++;
            }
        }

        // An SVG element without content is written self-closing — an end tag would
        // make the foreign-content parser read the following page text as part of it.
        if (contentCount == 0)
        {
            sb.Append("/>");
            return;
        }

        sb.Append('>');
        foreach (HtmlNode child in node.Children)
        {
            switch (child.Kind)
            {
                case HtmlNodeKind.Element:
                    WriteElement(child, sb, isRoot: false);
                    break;

                case HtmlNodeKind.Text:
                    sb.Append(EscapeText(child.Text));
                    break;
            }
        }

        sb.Append("</").Append(name).Append('>');
    }

    /// <summary>
    /// The ampersand is replaced first so the entities added afterwards are not escaped again.
    /// Example: a&lt;"b becomes a&amp;lt;&amp;quot;b. Values are always written in double quotes,
    /// so single quotes stay as they are.
    /// </summary>
    private static string EscapeAttribute(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>
    /// Example: a&lt;b &amp;&amp; c&gt;d becomes a&amp;lt;b &amp;amp;&amp;amp; c&amp;gt;d.
    /// </summary>
    private static string EscapeText(string value) =>
        value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);
}
