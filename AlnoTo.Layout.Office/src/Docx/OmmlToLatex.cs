/*
 * Converts an OMML math element to LaTeX text by walking its element tree recursively. AppendNode
 * chooses by local name among runs, fractions, scripts, radicals, delimiters, n-ary operators,
 * accents, bars and matrices. Elements it does not recognise are walked transparently, so their
 * descendants still appear. All matching uses LocalName, so namespace prefixes are ignored.
 * SubElem and Prop return null for a null parent and WalkChildren ignores null, so a missing part
 * yields empty braces or a fallback string instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace AlnoTo.Layout.Office.Docx
{
    /// <summary>OMML <c>m:oMath</c> → LaTeX.</summary>
    public static class OmmlToLatex
    {
        /// <summary>Translate an <c>m:oMath</c> element to LaTeX.</summary>
        public static string Translate(XmlElement oMath)
        {
            StringBuilder sb = new StringBuilder();
            WalkChildren(oMath, sb);
            // Trim removes the spaces that run handling puts around the first and last symbols.
            return sb.ToString().Trim();
        }
        private static void WalkChildren(XmlElement node, StringBuilder sb)
        {
            if (node == null) return;
            foreach (XmlElement child in Children(node))
                AppendNode(child, sb);
        }
        private static void AppendNode(XmlElement e, StringBuilder sb)
        {
            string ln = LocalName(e);
            if (ln == null) { WalkChildren(e, sb); return; }
            if (ln == "r")
            {
                // Only children with the CS local name are read; each one's text goes through
                // SymbolToLatex and is padded with spaces so the text of adjacent runs stays
                // separated.
                foreach (XmlElement tChild in Children(e).Where(c => LocalName(c) == OfficeOmmlStrings.CS()))
                    sb.Append(' ').Append(SymbolToLatex(tChild.InnerText)).Append(' ');
            }
            else if (ln == "f")
            {
                // A fixed prefix is followed by two braced groups, one per sub-element in fixed
                // order; a missing part becomes an empty pair of braces.
                sb.Append(OfficeOmmlStrings.vs());
                Brace(SubElem(e, OfficeOmmlStrings.SQ()), sb);
                Brace(SubElem(e, OfficeOmmlStrings.vT()), sb);
            }
            else if (ln == OfficeOmmlStrings.vQ())
            {
                // The base is braced, then '^' and the braced superscript follow.
                Brace(SubElem(e, OfficeOmmlStrings.vt()), sb);
                sb.Append('^');
                Brace(SubElem(e, OfficeOmmlStrings.vU()), sb);
            }
            else if (ln == OfficeOmmlStrings.vq())
            {
                Brace(SubElem(e, OfficeOmmlStrings.vt()), sb);
                sb.Append('_');
                Brace(SubElem(e, OfficeOmmlStrings.vu()), sb);
            }
            else if (ln == OfficeOmmlStrings.vr())
            {
                // Subscript is written before superscript, each braced, after the braced base.
                Brace(SubElem(e, OfficeOmmlStrings.vt()), sb);
                sb.Append('_');
                Brace(SubElem(e, OfficeOmmlStrings.vu()), sb);
                sb.Append('^');
                Brace(SubElem(e, OfficeOmmlStrings.vU()), sb);
            }
            else if (ln == OfficeOmmlStrings.Rr())
            {
                XmlElement deg = SubElem(e, OfficeOmmlStrings.vV());
                // The attribute is read from a property element nested two levels down; hidden is
                // an ordinal match on one value or a case-insensitive match on the other.
                string ignoreStr = Prop(SubElem(SubElem(e, OfficeOmmlStrings.vv()), OfficeOmmlStrings.vW()), OfficeOmmlStrings.Cb());
                bool degHidden = string.Equals(ignoreStr, OfficeOmmlStrings.P(), StringComparison.Ordinal) || string.Equals(ignoreStr, OfficeOmmlStrings.vw(), StringComparison.OrdinalIgnoreCase);
                sb.Append(OfficeOmmlStrings.vX());
                // The degree appears in square brackets before the braced radicand only if it is
                // not hidden, exists and has content.
                if (!degHidden && deg != null && HasContent(deg))
                {
                    sb.Append('[');
                    WalkChildren(deg, sb);
                    sb.Append(']');
                }
                Brace(SubElem(e, OfficeOmmlStrings.vt()), sb);
            }
            else if (ln == "d")
            {
                XmlElement dPr = SubElem(e, OfficeOmmlStrings.vx());
                // A missing begin or end attribute falls back to a default string from
                // OfficeOmmlStrings.
                string begChr = Prop(SubElem(dPr, OfficeOmmlStrings.vY()), OfficeOmmlStrings.Cb()) ?? OfficeOmmlStrings.vy();
                string endChr = Prop(SubElem(dPr, OfficeOmmlStrings.vZ()), OfficeOmmlStrings.Cb()) ?? OfficeOmmlStrings.GA();
                // Esc keeps only the first character of the delimiter and maps braces to their own
                // replacement strings.
                sb.Append(OfficeOmmlStrings.vz()).Append(Esc(begChr));
                // Every matching child is walked in document order with nothing between them.
                foreach (XmlElement e2 in Children(e).Where(c => LocalName(c) == OfficeOmmlStrings.vt()))
                    WalkChildren(e2, sb);
                sb.Append(OfficeOmmlStrings.WA()).Append(Esc(endChr));
            }
            else if (ln == OfficeOmmlStrings.vR())
            {
                string chStr = Prop(SubElem(SubElem(e, OfficeOmmlStrings.Wa()), OfficeOmmlStrings.WB()), OfficeOmmlStrings.Cb());
                // OmmlNarrowOp maps five known characters; any other value, null included, gets
                // the fallback operator.
                sb.Append(OmmlNarrowOp(chStr));
                XmlElement sub = SubElem(e, OfficeOmmlStrings.vu());
                XmlElement sup = SubElem(e, OfficeOmmlStrings.vU());
                // Limits are written only when present and non-empty, so empty limit elements
                // leave no '_{}' or '^{}'.
                if (sub != null && HasContent(sub))
                {
                    sb.Append('_');
                    Brace(sub, sb);
                }
                if (sup != null && HasContent(sup))
                {
                    sb.Append('^');
                    Brace(sup, sb);
                }
                // A space separates the operator from its operand, which is written unbraced.
                sb.Append(' ');
                WalkChildren(SubElem(e, OfficeOmmlStrings.vt()), sb);
            }
            else if (ln == OfficeOmmlStrings.vS())
            {
                string accChr = Prop(SubElem(SubElem(e, OfficeOmmlStrings.Wb()), OfficeOmmlStrings.WB()), OfficeOmmlStrings.Cb());
                sb.Append(OmmlAccToLatex(accChr));
                Brace(SubElem(e, OfficeOmmlStrings.vt()), sb);
            }
            else if (ln == OfficeOmmlStrings.Iw())
            {
                string barChr = Prop(SubElem(SubElem(e, OfficeOmmlStrings.WC()), OfficeOmmlStrings.ok()), OfficeOmmlStrings.Cb());
                // A case-insensitive match on one attribute value picks between two commands.
                sb.Append(string.Equals(barChr, OfficeOmmlStrings.Wc(), StringComparison.OrdinalIgnoreCase) ? OfficeOmmlStrings.Wd() : OfficeOmmlStrings.WD());
                Brace(SubElem(e, OfficeOmmlStrings.vt()), sb);
            }
            else if (ln == "m")
            {
                sb.Append(OfficeOmmlStrings.WE());
                // Cells are separated by We and rows by WF, with none after the last row; a
                // two-by-two matrix a, b, c, d gives a We b WF c We d between the opening and
                // closing strings.
                List<XmlElement> rows = Children(e).Where(c => LocalName(c) == OfficeOmmlStrings.afi()).ToList();
                for (int ri = 0; ri < rows.Count; ri++)
                {
                    List<XmlElement> cells = Children(rows[ri]).Where(c => LocalName(c) == OfficeOmmlStrings.vt()).ToList();
                    for (int ci = 0; ci < cells.Count; ci++)
                    {
                        if (ci > 0) sb.Append(OfficeOmmlStrings.We());
                        WalkChildren(cells[ci], sb);
                    }
                    if (ri < rows.Count - 1) sb.Append(OfficeOmmlStrings.WF());
                }
                sb.Append(OfficeOmmlStrings.Wf());
            }
            else
            {
                WalkChildren(e, sb);
            }
        }
        private static void Brace(XmlElement node, StringBuilder sb)
        {
            sb.Append('{');
            WalkChildren(node, sb);
            sb.Append('}');
        }
        private static bool HasContent(XmlElement d)
        {
            // True for any element child, even an empty one, or for non-whitespace text.
            return Children(d).Any() || d.InnerText.Trim().Length > 0;
        }
        private static string Esc(string x)
        {
            // An empty delimiter maps to the aC string; otherwise only the first UTF-16 unit is
            // used.
            if (x.Length == 0) return OfficeOmmlStrings.aC();
            switch (x[0])
            {
                case '{': return OfficeOmmlStrings.WG();
                case '}': return OfficeOmmlStrings.Wg();
                default: return x.Substring(0, 1);
            }
        }
        private static string OmmlNarrowOp(string chr)
        {
            // The comparisons are exact string equality, so a null or unknown character falls
            // through to the default.
            if (chr == OfficeOmmlStrings.WH()) return OfficeOmmlStrings.Wj();
            if (chr == OfficeOmmlStrings.Wh()) return OfficeOmmlStrings.WK();
            if (chr == OfficeOmmlStrings.WI()) return OfficeOmmlStrings.Wk();
            if (chr == OfficeOmmlStrings.Wi()) return OfficeOmmlStrings.WL();
            if (chr == OfficeOmmlStrings.WJ()) return OfficeOmmlStrings.Wl();
            return OfficeOmmlStrings.WM();
        }
        private static string OmmlAccToLatex(string chr)
        {
            // As with operators, an absent or unmatched accent character gets the final fallback
            // string.
            if (chr == OfficeOmmlStrings.Wm()) return OfficeOmmlStrings.Wo();
            if (chr == OfficeOmmlStrings.WN()) return OfficeOmmlStrings.WP();
            if (chr == OfficeOmmlStrings.Wn()) return OfficeOmmlStrings.Wp();
            if (chr == OfficeOmmlStrings.WO()) return OfficeOmmlStrings.WQ();
            return OfficeOmmlStrings.Wq();
        }
        private static string SymbolToLatex(string t)
        {
            StringBuilder b = new StringBuilder(t.Length);
            // Each character is mapped on its own, so a multi-character run can mix plain text and
            // replacements.
            foreach (char c in t)
            {
                switch (c)
                {
                    // The Unicode minus sign becomes an ASCII hyphen-minus.
                    case '−': b.Append('-'); break;
                    case '×': b.Append(OfficeOmmlStrings.WR()); break;
                    case '·':
                    // Both dot characters map to the same replacement.
                    case '⋅': b.Append(OfficeOmmlStrings.Wr()); break;
                    case '≤': b.Append(OfficeOmmlStrings.WS()); break;
                    case '≥': b.Append(OfficeOmmlStrings.Ws()); break;
                    case '≠': b.Append(OfficeOmmlStrings.WT()); break;
                    case '±': b.Append(OfficeOmmlStrings.Wt()); break;
                    default: b.Append(c); break;
                }
            }
            return b.ToString();
        }
        private static IEnumerable<XmlElement> Children(XmlElement d)
        {
            // Text, whitespace and comment nodes are skipped; only element children are yielded.
            foreach (XmlNode n in d.ChildNodes)
                if (n is XmlElement el) yield return el;
        }
        private static XmlElement SubElem(XmlElement d, string localName)
        {
            if (d == null) return null;
            // Only direct children are searched, and the first match wins.
            foreach (XmlNode n in d.ChildNodes)
                if (n is XmlElement el && LocalName(el) == localName) return el;
            return null;
        }
        private static string Prop(XmlElement d, string localName)
        {
            if (d == null) return null;
            // Returns the first attribute whose local name matches, whatever its namespace prefix.
            foreach (XmlAttribute a in d.Attributes.Cast<XmlAttribute>())
                if (LocalName(a) == localName) return a.Value;
            return null;
        }
        private static string LocalName(XmlNode d)
        {
            return d.LocalName;
        }
    }
}
