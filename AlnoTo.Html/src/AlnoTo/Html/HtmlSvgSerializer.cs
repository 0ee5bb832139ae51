using System.Text;

namespace AlnoTo.Html;

using System.Collections.Generic;
using App.Strings;

/// <summary>
/// Serializes an SVG element tree back to XML text.
/// </summary>
public static class HtmlSvgSerializer
{
    private const string SvgNamespace = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Case-corrected element names for the SVG elements whose original case the HTML parser lowercased.
    /// </summary>
    private static readonly Dictionary<string, string> SvgElementNames = new Dictionary<string, string>(global::System.StringComparer.Ordinal)
    {
        [StringTable.CachedString4424()] = StringTable.CachedString4425(),
        [StringTable.CachedString4426()] = StringTable.CachedString4427(),
        [StringTable.CachedString4428()] = StringTable.CachedString4429(),
        [StringTable.CachedString4430()] = StringTable.CachedString4431(),
        [StringTable.CachedString4432()] = StringTable.CachedString4433()
    };

    /// <summary>
    /// Case-corrected attribute names for the attributes the HTML parser lowercased.
    /// </summary>
    private static readonly Dictionary<string, string> SvgAttributeNames = new Dictionary<string, string>(global::System.StringComparer.Ordinal)
    {
        [StringTable.CachedString4434()] = StringTable.CachedString4435(),
        [StringTable.CachedString4436()] = StringTable.CachedString4437(),
        [StringTable.CachedString4438()] = StringTable.CachedString4439(),
        [StringTable.CachedString4440()] = StringTable.CachedString4441(),
        [StringTable.CachedString4442()] = StringTable.CachedString4443(),
        [StringTable.CachedString4444()] = StringTable.CachedString4445(),
        [StringTable.CachedString4446()] = StringTable.CachedString4447(),
        [StringTable.CachedString4448()] = StringTable.CachedString4449()
    };
    /// <summary>
    /// Serializes an element tree.
    /// </summary>
    /// <param name="svg">The root element.</param>
    /// <returns>The XML text.</returns>
    public static string Serialize(HtmlNode svg)
    {
        StringBuilder builder = new StringBuilder();
        // Only this top-level call passes true, so only the root can receive the namespace
        // attribute.
        Write(svg, builder, true);
        return builder.ToString();
    }
    /// <summary>
    /// Case-corrects an SVG element name.
    /// </summary>
    /// <param name="name">The element name.</param>
    /// <returns>The corrected name.</returns>
    internal static string MapTagName(string name) => SvgElementNames.GetValueOrDefault(name, name);
    /// <summary>
    /// Case-corrects an SVG attribute name.
    /// </summary>
    /// <param name="name">The attribute name.</param>
    /// <returns>The corrected name.</returns>
    internal static string MapAttributeName(string name) => SvgAttributeNames.GetValueOrDefault(name, name);
    /// <summary>
    /// Writes one element with its element and text children recursively.
    /// </summary>
    /// <param name="node">The element node.</param>
    /// <param name="builder">The target buffer.</param>
    /// <param name="isSvgRoot">True for the topmost node, which receives the default SVG namespace.</param>
    private static void Write(HtmlNode node, StringBuilder builder, bool isSvgRoot)
    {
        // The lookup is ordinal against lowercase keys; names not in the table pass through
        // unchanged.
        string name = SvgElementNames.GetValueOrDefault(node.Name, node.Name);
        builder.Append('<').Append(name);
        // The namespace attribute is added only at the root, and only when the node does not
        // already carry that key, so it is never written twice.
        if (isSvgRoot && !node.Attributes.ContainsKey(StringTable.CachedString4415()))
        {
            builder.Append(StringTable.CachedString4416()).Append(StringTable.CachedString4417()).Append('"');
        }
        foreach (KeyValuePair<string, string> pair in node.Attributes)
        {
            pair.Deconstruct(out string key, out string value);
            // Keys starting with this prefix are written with the prefix removed and skip the
            // case-correction table; all other keys go through SvgAttributeNames.
            string attributeName = key.StartsWith(StringTable.CachedString4418(), System.StringComparison.Ordinal) ?
                key.Substring(StringTable.CachedString4418().Length) : SvgAttributeNames.GetValueOrDefault(key, key);
            // Only the value is escaped; the attribute name is written as it is.
            builder.Append(' ').Append(attributeName).Append(StringTable.GetString40()).Append(EncodeAttribute(value)).Append('"');
        }

        // Only element and text children count. An element whose children are all of other kinds
        // is written in the short form below with no end tag, and those children are dropped.
        int contentCount = 0;
        IEnumerable<HtmlNode> children = node.Children;
        foreach (HtmlNode item1 in children)
        {
            HtmlNodeKind kind = item1.Kind;
            bool flag = kind == HtmlNodeKind.Element || kind == HtmlNodeKind.Text;
            if (flag)
            {
                contentCount++;
            }
        }

        if (contentCount == 0)
        {
            builder.Append(StringTable.CachedString4419());
            return;
        }

        builder.Append('>');
        IEnumerable<HtmlNode> children1 = node.Children;
        // Children of other kinds are skipped here as well.
        foreach (HtmlNode item in children1)
        {
            HtmlNodeKind kind = item.Kind;
            switch (kind)
            {
                case HtmlNodeKind.Element:
                    // The recursion goes one call deeper per level of element nesting.
                    Write(item, builder, false);
                    break;
                case HtmlNodeKind.Text:
                    builder.Append(EncodeText(item.Text));
                    break;
            }
        }
        // This uses the mapped name so the end tag matches the start tag.
        builder.Append(StringTable.GetString41()).Append(name).Append('>');
    }
    /// <summary>
    /// Back-escapes an attribute value so a decoding parser restores the original code points.
    /// </summary>
    /// <param name="value">The decoded attribute value.</param>
    /// <returns>The escaped value.</returns>
    private static string EncodeAttribute(string value) => value.Replace(StringTable.GetString559(), StringTable.CachedString4420(), global::System.StringComparison.Ordinal).Replace(StringTable.CachedString1016(), StringTable.CachedString4421(), global::System.StringComparison.Ordinal).Replace(StringTable.CachedText1370(), StringTable.CachedString4422(), global::System.StringComparison.Ordinal);
    /// <summary>
    /// Back-escapes decoded text for a parser that decodes again.
    /// </summary>
    /// <param name="value">The decoded text.</param>
    /// <returns>The escaped text.</returns>
    private static string EncodeText(string value) => value.Replace(StringTable.GetString559(), StringTable.CachedString4420(), global::System.StringComparison.Ordinal).Replace(StringTable.CachedString1016(), StringTable.CachedString4421(), global::System.StringComparison.Ordinal).Replace(StringTable.CachedString869(), StringTable.CachedString4423(), global::System.StringComparison.Ordinal);
}
