/*
 * Converts LaTeX math into an OMML m:oMath string by parsing it with LatexMathParser and walking
 * the resulting atom tree. Each TryWrite method appends markup for one construct into the
 * StringBuilder it is given and returns false as soon as any nested part cannot be written. That
 * false travels back up through TryWriteList to Translate, which then returns null instead of
 * partial markup. Nested parts such as scripts, numerators and limits are rendered into their own
 * builders first and then spliced into the enclosing element.
 */
using System.Text;
using AlnoTo.Layout.Formel;

namespace AlnoTo.Layout.Office.Docx;

/// <summary>
/// Built-in, conservative OMML builder for the formula AST. It emits valid OMML
/// for accepted constructs and returns null when the formula is incomplete or
/// contains a construct it cannot write.
/// </summary>
public static class LatexToOmml
{
    /// <summary>
    /// Returns null when the parser reports the input as incomplete or when the tree holds a
    /// nucleus kind with no writer. Otherwise the whole list is wrapped in one m:oMath element; a
    /// single symbol x, for example, becomes &lt;m:oMath&gt;&lt;m:r&gt;&lt;m:t
    /// xml:space="preserve"&gt;x&lt;/m:t&gt;&lt;/m:r&gt;&lt;/m:oMath&gt;.
    /// </summary>
    public static string? Translate(string latex)
    {
        var parsed = LatexMathParser.Parse(latex, out var report);
        if (!report.IsComplete)
            return null;

        var sb = new StringBuilder();
        if (!TryWriteList(parsed, sb))
            return null;
        return "<m:oMath>" + sb + "</m:oMath>";
    }

    /// <summary>
    /// Writes the atoms in order with no separators between them. An empty list writes nothing and
    /// succeeds, which yields empty OMML slots such as &lt;m:sup&gt;&lt;/m:sup&gt;.
    /// </summary>
    private static bool TryWriteList(MathList list, StringBuilder sb)
    {
        foreach (var atom in list.Atoms)
            if (!TryWriteAtom(atom, sb))
                return false;
        return true;
    }

    /// <summary>
    /// The nucleus is built first so it can be placed inside the m:e of a script element. With both
    /// scripts, the output follows the OMML child order e, sub, sup even though the superscript
    /// list is rendered first here: x with subscript i and superscript 2 gives
    /// &lt;m:sSubSup&gt;&lt;m:e&gt;x&lt;/m:e&gt;&lt;m:sub&gt;i&lt;/m:sub&gt;&lt;m:sup&gt;2&lt;/m:sup&gt;&lt;/m:sSubSup&gt;
    /// (runs shortened).
    /// </summary>
    private static bool TryWriteAtom(MathAtom atom, StringBuilder sb)
    {
        var nucleus = new StringBuilder();
        if (!TryWriteNucleus(atom.Nucleus, nucleus))
            return false;

        if (atom.Superscript is not null && atom.Subscript is not null)
        {
            var sup = new StringBuilder();
            var sub = new StringBuilder();
            if (!TryWriteList(atom.Superscript, sup) || !TryWriteList(atom.Subscript, sub))
                return false;
            sb.Append("<m:sSubSup><m:e>").Append(nucleus).Append("</m:e><m:sub>").Append(sub)
                .Append("</m:sub><m:sup>").Append(sup).Append("</m:sup></m:sSubSup>");
            return true;
        }
        if (atom.Superscript is not null)
        {
            var sup = new StringBuilder();
            if (!TryWriteList(atom.Superscript, sup))
                return false;
            sb.Append("<m:sSup><m:e>").Append(nucleus).Append("</m:e><m:sup>").Append(sup).Append("</m:sup></m:sSup>");
            return true;
        }
        if (atom.Subscript is not null)
        {
            var sub = new StringBuilder();
            if (!TryWriteList(atom.Subscript, sub))
                return false;
            sb.Append("<m:sSub><m:e>").Append(nucleus).Append("</m:e><m:sub>").Append(sub).Append("</m:sub></m:sSub>");
            return true;
        }

        // With no scripts, the nucleus markup is appended without any wrapper.
        sb.Append(nucleus);
        return true;
    }

    private static bool TryWriteNucleus(MathNucleus nucleus, StringBuilder sb)
    {
        switch (nucleus)
        {
            // A symbol becomes one run. xml:space="preserve" keeps a space character from being
            // dropped, and ConvertFromUtf32 yields a surrogate pair for codepoints above U+FFFF.
            case SymbolNucleus symbol:
                sb.Append("<m:r><m:t xml:space=\"preserve\">")
                    .Append(Escape(char.ConvertFromUtf32(symbol.Codepoint)))
                    .Append("</m:t></m:r>");
                return true;
            // A group contributes its atoms inline, with no wrapper element of its own.
            case ListNucleus list:
                return TryWriteList(list.List, sb);
            case FractionNucleus fraction:
                return TryWriteFraction(fraction, sb);
            case RadicalNucleus radical:
                return TryWriteRadical(radical, sb);
            case DelimitedNucleus delimited:
                return TryWriteDelimited(delimited, sb);
            case LargeOperatorNucleus largeOperator:
                return TryWriteLargeOperator(largeOperator, sb);
            // Any other nucleus type makes the whole translation fail.
            default:
                return false;
        }
    }

    /// <summary>
    /// Both limits are rendered before anything is appended, so a failing limit returns without
    /// output. Limits true selects undOvr, which places limits above and below; false selects
    /// subSup, which places them at the side. An absent limit sets subHide or supHide, while the
    /// empty m:sub or m:sup is still emitted.
    /// </summary>
    private static bool TryWriteLargeOperator(LargeOperatorNucleus largeOperator, StringBuilder sb)
    {
        var lower = new StringBuilder();
        if (largeOperator.LowerLimit is not null && !TryWriteList(largeOperator.LowerLimit, lower))
            return false;
        var upper = new StringBuilder();
        if (largeOperator.UpperLimit is not null && !TryWriteList(largeOperator.UpperLimit, upper))
            return false;

        sb.Append("<m:nary><m:naryPr><m:chr m:val=\"").Append(Escape(char.ConvertFromUtf32(largeOperator.Codepoint)))
            .Append("\"/>");
        sb.Append("<m:limLoc m:val=\"").Append(largeOperator.Limits ? "undOvr" : "subSup").Append("\"/>");
        if (largeOperator.LowerLimit is null)
            sb.Append("<m:subHide m:val=\"1\"/>");
        if (largeOperator.UpperLimit is null)
            sb.Append("<m:supHide m:val=\"1\"/>");
        sb.Append("</m:naryPr>");
        sb.Append("<m:sub>").Append(lower).Append("</m:sub>");
        sb.Append("<m:sup>").Append(upper).Append("</m:sup>");
        sb.Append("<m:e/></m:nary>");
        return true;
    }

    /// <summary>
    /// When HasRule is false, type noBar is written so the numerator sits over the denominator
    /// without a line. With a rule, fPr is left out and the default bar applies.
    /// </summary>
    private static bool TryWriteFraction(FractionNucleus fraction, StringBuilder sb)
    {
        var num = new StringBuilder();
        var den = new StringBuilder();
        if (!TryWriteList(fraction.Numerator, num) || !TryWriteList(fraction.Denominator, den))
            return false;
        sb.Append("<m:f>");
        if (!fraction.HasRule)
            sb.Append("<m:fPr><m:type m:val=\"noBar\"/></m:fPr>");
        sb.Append("<m:num>").Append(num).Append("</m:num><m:den>").Append(den).Append("</m:den></m:f>");
        return true;
    }

    /// <summary>
    /// Without a degree, degHide plus an empty m:deg renders a square root. With a degree, its list
    /// goes into m:deg; a cube root, for example, carries 3 there. By the time the degree is
    /// rendered, &lt;m:rad&gt; is already in sb, but a failure still makes Translate discard the
    /// builder.
    /// </summary>
    private static bool TryWriteRadical(RadicalNucleus radical, StringBuilder sb)
    {
        var body = new StringBuilder();
        if (!TryWriteList(radical.Radicand, body))
            return false;
        sb.Append("<m:rad>");
        if (radical.Degree is null)
            sb.Append("<m:radPr><m:degHide m:val=\"1\"/></m:radPr><m:deg/>");
        else
        {
            var deg = new StringBuilder();
            if (!TryWriteList(radical.Degree, deg))
                return false;
            sb.Append("<m:deg>").Append(deg).Append("</m:deg>");
        }
        sb.Append("<m:e>").Append(body).Append("</m:e></m:rad>");
        return true;
    }

    /// <summary>
    /// The content is rendered before any markup, so a failing content list appends nothing. The
    /// open and close characters are handled independently, so a one-sided delimiter gets one real
    /// character and one empty one.
    /// </summary>
    private static bool TryWriteDelimited(DelimitedNucleus delimited, StringBuilder sb)
    {
        var content = new StringBuilder();
        if (!TryWriteList(delimited.Content, content))
            return false;

        sb.Append("<m:d><m:dPr>");
        // Codepoint 0 means no character is given, so the element is written with an empty value.
        // A missing begChr or endChr is read as "(" or ")".
        if (delimited.OpenCodepoint != 0)
            sb.Append("<m:begChr m:val=\"").Append(Escape(char.ConvertFromUtf32(delimited.OpenCodepoint))).Append("\"/>");
        else
            sb.Append("<m:begChr m:val=\"\"/>");
        if (delimited.CloseCodepoint != 0)
            sb.Append("<m:endChr m:val=\"").Append(Escape(char.ConvertFromUtf32(delimited.CloseCodepoint))).Append("\"/>");
        else
            sb.Append("<m:endChr m:val=\"\"/>");
        sb.Append("</m:dPr>");
        sb.Append("<m:e>").Append(content).Append("</m:e></m:d>");
        return true;
    }

    /// <summary>
    /// Escapes the four characters that matter in element text and in double-quoted attribute
    /// values. &amp; is replaced first so the entities produced by the later replacements are not
    /// escaped a second time; for example, "&lt;" becomes "&amp;lt;".
    /// </summary>
    private static string Escape(string text)
    {
        return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }
}
