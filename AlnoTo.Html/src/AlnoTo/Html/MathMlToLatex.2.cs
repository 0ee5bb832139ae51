/*
 * Walks a MathML subtree and builds a LaTeX string. Translate hands each child of the math node to
 * TranslateNode, which recurses on the element name. The token elements mi, mn, mo and mtext emit
 * their direct text padded with spaces. Layout elements map to \frac, ^, _, \sqrt or \left(
 * \right), and any unknown element just passes its children through. All text goes through
 * MapText, which drops invisible operators and turns a few symbols into LaTeX commands.
 */
using System.Text;

namespace AlnoTo.Html;

public static class MathMlToLatex
{
    public static string Translate(HtmlNode mathNode)
    {
        StringBuilder builder = new();
        foreach (HtmlNode child in mathNode.Children)
        {
            TranslateNode(child, builder);
        }

        // Trim removes only the outer padding from token elements, so inner spacing stays:
        // "<mi>x</mi><mo>+</mo>" builds " x  + " and returns "x  +".
        return builder.ToString().Trim();
    }

    private static void TranslateNode(HtmlNode node, StringBuilder sb)
    {
        // Text sitting directly under a non-token element, such as whitespace between mrow
        // children, is mapped and appended as it is.
        if (node.Kind == HtmlNodeKind.Text)
        {
            sb.Append(MapText(node.Text));
            return;
        }

        // Comments and other non-element kinds add nothing to the output.
        if (node.Kind != HtmlNodeKind.Element)
        {
            return;
        }

        switch (node.Name)
        {
            case "mi":
            case "mn":
            case "mo":
            case "mtext":
            {
                // TextOf reads only direct text children, so an element nested inside a token
                // element is dropped.
                string t = TextOf(node);
                sb.Append(' ').Append(MapText(t)).Append(' ');
                return;
            }
            case "math":
            case "mrow":
            case "mstyle":
                foreach (HtmlNode child in node.Children)
                {
                    TranslateNode(child, sb);
                }

                return;
            case "mfrac":
            {
                // The first element child is the numerator and the second is the denominator:
                // <mfrac><mn>1</mn><mn>2</mn></mfrac> becomes \frac{ 1 }{ 2 }.
                var parts = ElementChildren(node);
                sb.Append("\\frac");
                Grouped(parts.ElementAtOrDefault(0), sb);
                Grouped(parts.ElementAtOrDefault(1), sb);
                return;
            }
            case "msup":
            {
                var parts = ElementChildren(node);
                Grouped(parts.ElementAtOrDefault(0), sb);
                sb.Append('^');
                Grouped(parts.ElementAtOrDefault(1), sb);
                return;
            }
            case "msub":
            {
                var parts = ElementChildren(node);
                Grouped(parts.ElementAtOrDefault(0), sb);
                sb.Append('_');
                Grouped(parts.ElementAtOrDefault(1), sb);
                return;
            }
            case "msubsup":
            {
                var parts = ElementChildren(node);
                Grouped(parts.ElementAtOrDefault(0), sb);
                sb.Append('_');
                Grouped(parts.ElementAtOrDefault(1), sb);
                sb.Append('^');
                Grouped(parts.ElementAtOrDefault(2), sb);
                return;
            }
            // All children, text included, go into one brace group here; no arguments are picked
            // by index.
            case "msqrt":
                sb.Append("\\sqrt{");
                foreach (HtmlNode child in node.Children)
                {
                    TranslateNode(child, sb);
                }

                sb.Append('}');
                return;
            case "mroot":
            {
                // MathML mroot lists the base first and the index second, but LaTeX puts the index
                // in brackets first, so the order is swapped: <mroot><mi>x</mi><mn>3</mn></mroot>
                // becomes \sqrt[ 3 ]{ x }.
                var parts = ElementChildren(node);
                sb.Append("\\sqrt[");
                Inner(parts.ElementAtOrDefault(1), sb);
                sb.Append("]{");
                Inner(parts.ElementAtOrDefault(0), sb);
                sb.Append('}');
                return;
            }
            // Plain parentheses are emitted; no attributes of the element are read.
            case "mfenced":
                sb.Append("\\left( ");
                foreach (HtmlNode child in node.Children)
                {
                    TranslateNode(child, sb);
                }

                sb.Append(" \\right)");
                return;
            default:
                foreach (HtmlNode child in node.Children)
                {
                    TranslateNode(child, sb);
                }

                return;
        }
    }

    /// <summary>
    /// The braces are written even when node is null, so a missing argument becomes "{}" and the
    /// braces stay balanced.
    /// </summary>
    private static void Grouped(HtmlNode node, StringBuilder sb)
    {
        sb.Append('{');
        Inner(node, sb);
        sb.Append('}');
    }

    private static void Inner(HtmlNode node, StringBuilder sb)
    {
        if (node is null)
        {
            return;
        }

        TranslateNode(node, sb);
    }

    /// <summary>
    /// Keeping only element children holds the argument positions steady when whitespace text lies
    /// between them.
    /// </summary>
    private static List<HtmlNode> ElementChildren(HtmlNode node)
    {
        return node.Children.Where(c => c.Kind == HtmlNodeKind.Element).ToList();
    }

    private static string TextOf(HtmlNode node)
    {
        StringBuilder sb = new();
        foreach (HtmlNode child in node.Children)
        {
            if (child.Kind == HtmlNodeKind.Text)
            {
                sb.Append(child.Text);
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Each replacement is padded with spaces so a command such as \times cannot run into the next
    /// letter. Characters not listed, non-ASCII ones included, pass through unchanged.
    /// </summary>
    private static string MapText(string text)
    {
        StringBuilder sb = new(text.Length);
        foreach (char c in text)
        {
            switch (c)
            {
                case '\u2061': // FUNCTION APPLICATION
                case '\u2062': // INVISIBLE TIMES
                case '\u2063': // INVISIBLE SEPARATOR
                    continue;
                case '−': // MINUS SIGN
                    sb.Append('-');
                    continue;
                case '×': // MULTIPLICATION SIGN
                    sb.Append(" \\times ");
                    continue;
                case '·': // MIDDLE DOT
                case '⋅': // DOT OPERATOR
                    sb.Append(" \\cdot ");
                    continue;
                case '≤': // LESS-THAN OR EQUAL TO
                    sb.Append(" \\leq ");
                    continue;
                case '≥': // GREATER-THAN OR EQUAL TO
                    sb.Append(" \\geq ");
                    continue;
                case '≠': // NOT EQUAL TO
                    sb.Append(" \\neq ");
                    continue;
                case '±': // PLUS-MINUS SIGN
                    sb.Append(" \\pm ");
                    continue;
                default:
                    sb.Append(c);
                    continue;
            }
        }

        return sb.ToString();
    }
}
