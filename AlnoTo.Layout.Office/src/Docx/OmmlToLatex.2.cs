/*
 * Turns an OMML math element into LaTeX text by a recursive walk. TranslateNode dispatches on each
 * element's local name, so namespace prefixes are ignored; it writes a LaTeX command for known
 * constructs and recurses into their parts through TranslateChildren, or through Grouped, which
 * adds braces. Unknown elements are passed through to their children. Text reaches the output only
 * from m:t children of runs, and Translate trims the outer spaces that run padding leaves.
 */
using System.Text;
using System.Xml;

namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Best-effort OMML-to-LaTeX translation. Unknown nodes are flattened into the
/// output of their children.
/// </summary>
public static class OmmlToLatex
{
    /// <summary>
    /// Translates the children of the given element, not the element itself, so the root's own name
    /// never reaches the switch. A lone run x comes out as " x " and is then trimmed to "x".
    /// </summary>
    public static string Translate(XmlElement oMath)
    {
        var sb = new StringBuilder();
        TranslateChildren(oMath, sb);
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Accepts null so callers can pass Child results for optional parts directly; a missing part
    /// writes nothing.
    /// </summary>
    private static void TranslateChildren(XmlElement? node, StringBuilder sb)
    {
        if (node is null)
            return;
        foreach (var child in Elements(node))
            TranslateNode(child, sb);
    }

    private static void TranslateNode(XmlElement node, StringBuilder sb)
    {
        switch (LocalName(node))
        {
            // Each m:t is padded with a space on both sides so adjacent runs and commands such as
            // \frac do not fuse into one token. For example, runs a and b give " a  b ".
            case "r":
                foreach (var text in Elements(node).Where(e => LocalName(e) == "t"))
                    sb.Append(' ').Append(MapText(text.InnerText)).Append(' ');
                return;
            case "f":
                sb.Append("\\frac");
                Grouped(Child(node, "num"), sb);
                Grouped(Child(node, "den"), sb);
                return;
            case "sSup":
                Grouped(Child(node, "e"), sb);
                sb.Append('^');
                Grouped(Child(node, "sup"), sb);
                return;
            case "sSub":
                Grouped(Child(node, "e"), sb);
                sb.Append('_');
                Grouped(Child(node, "sub"), sb);
                return;
            case "sSubSup":
                Grouped(Child(node, "e"), sb);
                sb.Append('_');
                Grouped(Child(node, "sub"), sb);
                sb.Append('^');
                Grouped(Child(node, "sup"), sb);
                return;
            // The degree is dropped when degHide has val 1 or "on" (case-insensitive), or when
            // m:deg has no content. Otherwise it goes in square brackets; degree 3 over x gives
            // \sqrt[ 3 ]{ x }.
            case "rad":
                var deg = Child(node, "deg");
                var hidden = string.Equals(AttributeValue(Child(Child(node, "radPr"), "degHide"), "val"), "1", StringComparison.Ordinal)
                    || string.Equals(AttributeValue(Child(Child(node, "radPr"), "degHide"), "val"), "on", StringComparison.OrdinalIgnoreCase);
                sb.Append("\\sqrt");
                if (!hidden && deg is not null && HasContent(deg))
                {
                    sb.Append('[');
                    TranslateChildren(deg, sb);
                    sb.Append(']');
                }
                Grouped(Child(node, "e"), sb);
                return;
            // An empty begChr or endChr value becomes "." through DelimiterToken, giving an
            // invisible \left. or \right. Two m:e children a and b inside square brackets produce
            // \left[ a | b \right].
            case "d":
                var dPr = Child(node, "dPr");
                var open = AttributeValue(Child(dPr, "begChr"), "val") ?? "(";
                var close = AttributeValue(Child(dPr, "endChr"), "val") ?? ")";
                sb.Append("\\left").Append(DelimiterToken(open));
                // Several m:e children are separated by sepChr, which defaults to a bar.
                var separator = AttributeValue(Child(dPr, "sepChr"), "val") ?? "|";
                var firstElement = true;
                foreach (var child in Elements(node).Where(e => LocalName(e) == "e"))
                {
                    // An empty sepChr writes nothing between elements.
                    if (!firstElement && separator.Length > 0)
                        sb.Append(DelimiterToken(separator));
                    firstElement = false;
                    TranslateChildren(child, sb);
                }
                sb.Append("\\right").Append(DelimiterToken(close));
                return;
            // Limits are emitted only when the sub or sup element has content, so an empty limit
            // produces no _{} or ^{}. A sum from i=1 to n gives \sum_{ i=1 }^{ n } followed by a
            // space and the operand.
            case "nary":
                var nPr = Child(node, "naryPr");
                var operatorValue = AttributeValue(Child(nPr, "chr"), "val");
                // A missing chr means an integral. An unknown chr falls back to \sum.
                sb.Append(NaryCommand(operatorValue));
                var sub = Child(node, "sub");
                var sup = Child(node, "sup");
                if (sub is not null && HasContent(sub))
                {
                    sb.Append('_');
                    Grouped(sub, sb);
                }
                if (sup is not null && HasContent(sup))
                {
                    sb.Append('^');
                    Grouped(sup, sb);
                }
                sb.Append(' ');
                TranslateChildren(Child(node, "e"), sb);
                return;
            // A missing or unrecognised accent character falls back to \hat.
            case "acc":
                var accPr = Child(node, "accPr");
                var accent = AttributeValue(Child(accPr, "chr"), "val");
                sb.Append(AccentCommand(accent));
                Grouped(Child(node, "e"), sb);
                return;
            case "bar":
                var barPr = Child(node, "barPr");
                var barPos = AttributeValue(Child(barPr, "pos"), "val");
                sb.Append(string.Equals(barPos, "top", StringComparison.OrdinalIgnoreCase) ? "\\overline" : "\\underline");
                Grouped(Child(node, "e"), sb);
                return;
            // Rows are the m:mr children and cells are their m:e children. Cells are joined by " &
            // " and rows by " \\ ", with no separator after the last row, so a 2x2 matrix of a, b,
            // c and d gives two rows separated by a single \\.
            case "m":
                sb.Append("\\begin{matrix}");
                var rows = Elements(node).Where(e => LocalName(e) == "mr").ToList();
                for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    var cells = Elements(rows[rowIndex]).Where(e => LocalName(e) == "e").ToList();
                    for (var cellIndex = 0; cellIndex < cells.Count; cellIndex++)
                    {
                        if (cellIndex > 0)
                            sb.Append(" & ");
                        TranslateChildren(cells[cellIndex], sb);
                    }
                    if (rowIndex < rows.Count - 1)
                        sb.Append(" \\\\ ");
                }
                sb.Append("\\end{matrix}");
                return;
            // Any element not handled above, including m:oMath wrappers and stray m:e containers,
            // is flattened into its children.
            default:
                TranslateChildren(node, sb);
                return;
        }
    }

    /// <summary>
    /// Braces are written even when node is null, so a missing part still yields {} and keeps the
    /// command's argument count; for example, a fraction without m:num gives \frac{}{ 1 }.
    /// </summary>
    private static void Grouped(XmlElement? node, StringBuilder sb)
    {
        sb.Append('{');
        TranslateChildren(node, sb);
        sb.Append('}');
    }

    /// <summary>
    /// True when the element has any child element, even one with no text, or any non-whitespace
    /// text.
    /// </summary>
    private static bool HasContent(XmlElement node)
    {
        return Elements(node).Any() || node.InnerText.Trim().Length > 0;
    }

    /// <summary>
    /// Only the first character of the value is used, so a longer value is cut to its first
    /// character. Braces are escaped because bare { and } group in LaTeX, and an empty value
    /// becomes the null delimiter ".".
    /// </summary>
    private static string DelimiterToken(string ch)
    {
        if (ch.Length == 0)
            return ".";
        return ch[0] switch
        {
            '{' => "\\{",
            '}' => "\\}",
            _ => ch.Substring(0, 1),
        };
    }

    /// <summary>
    /// Matching is by exact string, so a value with extra characters also falls through to \sum.
    /// </summary>
    private static string NaryCommand(string? chr) => chr switch
    {
        null => "\\int",
        "∏" => "\\prod",
        "∫" => "\\int",
        "∮" => "\\oint",
        "⋃" => "\\bigcup",
        "⋂" => "\\bigcap",
        _ => "\\sum",
    };

    private static string AccentCommand(string? chr) => chr switch
    {
        "̃" => "\\tilde",
        "̄" => "\\bar",
        "⃗" => "\\vec",
        "̇" => "\\dot",
        _ => "\\hat",
    };

    /// <summary>
    /// Maps relation and operator symbols to LaTeX commands padded with spaces so they cannot fuse
    /// with neighbouring letters; for example, "a≤b" gives "a \leq b". The Unicode minus becomes
    /// ASCII "-", LaTeX special characters are escaped, and a backslash becomes \backslash.
    /// Characters not listed, such as letters and Greek letters, pass through unchanged.
    /// </summary>
    private static string MapText(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '−': sb.Append('-'); break;
                case '×': sb.Append(" \\times "); break;
                case '·': case '⋅': sb.Append(" \\cdot "); break;
                case '≤': sb.Append(" \\leq "); break;
                case '≥': sb.Append(" \\geq "); break;
                case '≠': sb.Append(" \\neq "); break;
                case '±': sb.Append(" \\pm "); break;
                case '%': sb.Append("\\%"); break;
                case '#': sb.Append("\\#"); break;
                case '&': sb.Append("\\&"); break;
                case '$': sb.Append("\\$"); break;
                case '{': sb.Append("\\{"); break;
                case '}': sb.Append("\\}"); break;
                case '\\': sb.Append(" \\backslash "); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Yields only element children, skipping text, whitespace and comment nodes. It is lazy, so
    /// each enumeration reads ChildNodes again.
    /// </summary>
    private static IEnumerable<XmlElement> Elements(XmlElement parent)
    {
        foreach (XmlNode child in parent.ChildNodes)
            if (child is XmlElement element)
                yield return element;
    }

    /// <summary>
    /// Returns the first direct child with the given local name, or null. Accepting a null parent
    /// lets lookups be chained without checks, as in the radical case.
    /// </summary>
    private static XmlElement? Child(XmlElement? parent, string localName)
    {
        if (parent is null)
            return null;
        foreach (XmlNode child in parent.ChildNodes)
            if (child is XmlElement element && LocalName(element) == localName)
                return element;
        return null;
    }

    /// <summary>
    /// Matches attributes by local name, so both m:val and an unprefixed val are found. Returns the
    /// first match, or null.
    /// </summary>
    private static string? AttributeValue(XmlElement? element, string localName)
    {
        if (element is null)
            return null;
        foreach (XmlAttribute attr in element.Attributes)
            if (LocalName(attr) == localName)
                return attr.Value;
        return null;
    }

    private static string LocalName(XmlNode node) => node.LocalName;
}
