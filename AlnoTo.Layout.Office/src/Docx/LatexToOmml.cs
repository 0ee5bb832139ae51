/*
 * Parses a LaTeX string into the formula atom tree with LatexMathParser, then serializes that tree
 * as OMML markup. It returns null when the parse is incomplete or when any node cannot be emitted.
 * EmitList walks atoms, and EmitAtom renders each nucleus and wraps it in script markup.
 * EmitNucleus dispatches by nucleus type to the fraction, radical, delimited and large-operator
 * emitters, which call EmitList again for their child lists. A false result passes straight up the
 * recursion, so one unsupported nucleus rejects the whole formula. Any partial output already
 * written to a builder is dropped, because Translate discards its builder on false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlnoTo.Layout.Formel;

namespace AlnoTo.Layout.Office.Docx
{
    /// <summary>Convert our own tree-based math atom list to Word OMML.</summary>
    public static class LatexToOmml
    {
        /// <summary>Translate LaTeX to OMML or null.</summary>
        public static string Translate(string latex)
        {
            // An incomplete parse report yields null, so a partially understood formula is never
            // converted.
            MathList list = LatexMathParser.Parse(latex, out FormulaReport parseRep);
            if (!parseRep.IsComplete) return null;
            StringBuilder sb = new StringBuilder();
            if (!EmitList(list, sb)) return null;
            // The emitted body is enclosed between a fixed opening and a fixed closing string,
            // giving the caller one complete fragment.
            return OfficeOmmlStrings.Vv() + sb.ToString() + OfficeOmmlStrings.VW();
        }
        private static bool EmitList(MathList l, StringBuilder sb)
        {
            // Stops at the first atom that cannot be emitted; an empty list succeeds and appends
            // nothing.
            foreach (MathAtom a in l.Atoms)
                if (!EmitAtom(a, sb)) return false;
            return true;
        }
        private static bool EmitAtom(MathAtom a, StringBuilder sb)
        {
            // The nucleus is rendered into its own builder because the script wrapper's opening
            // markup has to be written before it.
            StringBuilder nb = new StringBuilder();
            if (!EmitNucleus(a.Nucleus, nb)) return false;
            // With both scripts, the subscript is written before the superscript in the output,
            // whatever their order in the source; the VX separator is shared with the
            // subscript-only form below.
            if (a.Superscript != null && a.Subscript != null)
            {
                StringBuilder sup = new StringBuilder(); StringBuilder sub = new StringBuilder();
                if (!EmitList(a.Superscript, sup) || !EmitList(a.Subscript, sub)) return false;
                sb.Append(OfficeOmmlStrings.Vw()).Append(nb).Append(OfficeOmmlStrings.VX()).Append(sub).Append(OfficeOmmlStrings.Vx()).Append(sup).Append(OfficeOmmlStrings.VY());
                return true;
            }
            if (a.Superscript != null)
            {
                StringBuilder sup = new StringBuilder();
                if (!EmitList(a.Superscript, sup)) return false;
                sb.Append(OfficeOmmlStrings.Vy()).Append(nb).Append(OfficeOmmlStrings.VZ()).Append(sup).Append(OfficeOmmlStrings.Vz());
                return true;
            }
            if (a.Subscript != null)
            {
                StringBuilder sub = new StringBuilder();
                if (!EmitList(a.Subscript, sub)) return false;
                sb.Append(OfficeOmmlStrings.vA()).Append(nb).Append(OfficeOmmlStrings.VX()).Append(sub).Append(OfficeOmmlStrings.va());
                return true;
            }
            // An atom with no scripts contributes only its nucleus markup.
            sb.Append(nb);
            return true;
        }
        private static bool EmitNucleus(MathNucleus n, StringBuilder sb)
        {
            // Any nucleus type not matched below returns false, which makes Translate return null.
            switch (n)
            {
                case SymbolNucleus sym:
                    // char.ConvertFromUtf32 turns a codepoint above 0xFFFF into a surrogate pair
                    // and throws ArgumentOutOfRangeException for surrogate or out-of-range values.
                    sb.Append(OfficeOmmlStrings.vB()).Append(Esc(char.ConvertFromUtf32(sym.Codepoint))).Append(OfficeOmmlStrings.vb());
                    return true;
                case ListNucleus ln:
                    // A list nucleus is inlined without any wrapper, so grouping braces in the
                    // source leave no trace in the output.
                    return EmitList(ln.List, sb);
                case FractionNucleus fr:
                    return EmitFraction(fr, sb);
                case RadicalNucleus rad:
                    return EmitRadical(rad, sb);
                case DelimitedNucleus dm:
                    return EmitDelimited(dm, sb);
                case LargeOperatorNucleus lg:
                    return EmitLargeOperator(lg, sb);
                default: return false;
            }
        }
        private static bool EmitLargeOperator(LargeOperatorNucleus lg, StringBuilder sb)
        {
            // Both limits are rendered before anything is appended, so a failing limit returns
            // false with the caller's builder untouched.
            StringBuilder subS = new StringBuilder();
            if (lg.LowerLimit != null && !EmitList(lg.LowerLimit, subS)) return false;
            StringBuilder supS = new StringBuilder();
            if (lg.UpperLimit != null && !EmitList(lg.UpperLimit, supS)) return false;
            sb.Append(OfficeOmmlStrings.vC()).Append(Esc(char.ConvertFromUtf32(lg.Codepoint))).Append(OfficeOmmlStrings.aJ());
            // The Limits flag picks which of two property values is written.
            sb.Append(OfficeOmmlStrings.vc()).Append(lg.Limits ? OfficeOmmlStrings.vd() : OfficeOmmlStrings.vD()).Append(OfficeOmmlStrings.aJ());
            // A missing limit adds an extra property, but the limit element itself is still
            // written empty below; for an operator with only a lower limit, only the ve marker is
            // added.
            if (lg.LowerLimit == null) sb.Append(OfficeOmmlStrings.vE());
            if (lg.UpperLimit == null) sb.Append(OfficeOmmlStrings.ve());
            sb.Append(OfficeOmmlStrings.vF());
            sb.Append(OfficeOmmlStrings.vf()).Append(subS).Append(OfficeOmmlStrings.vG());
            sb.Append(OfficeOmmlStrings.vg()).Append(supS).Append(OfficeOmmlStrings.vH());
            sb.Append(OfficeOmmlStrings.vh());
            return true;
        }
        private static bool EmitFraction(FractionNucleus fr, StringBuilder sb)
        {
            StringBuilder num = new StringBuilder(), den = new StringBuilder();
            if (!EmitList(fr.Numerator, num) || !EmitList(fr.Denominator, den)) return false;
            sb.Append(OfficeOmmlStrings.vI());
            // Only a fraction without a rule adds an extra property before the numerator and
            // denominator.
            if (!fr.HasRule) sb.Append(OfficeOmmlStrings.vi());
            sb.Append(OfficeOmmlStrings.vJ()).Append(num).Append(OfficeOmmlStrings.vj()).Append(den).Append(OfficeOmmlStrings.vK());
            return true;
        }
        private static bool EmitRadical(RadicalNucleus rad, StringBuilder sb)
        {
            StringBuilder inner = new StringBuilder();
            if (!EmitList(rad.Radicand, inner)) return false;
            sb.Append(OfficeOmmlStrings.vk());
            // Without a degree a fixed marker is written in place of the degree element; otherwise
            // the rendered degree is wrapped.
            if (rad.Degree == null) sb.Append(OfficeOmmlStrings.vL());
            else
            {
                StringBuilder deg = new StringBuilder();
                if (!EmitList(rad.Degree, deg)) return false;
                sb.Append(OfficeOmmlStrings.vl()).Append(deg).Append(OfficeOmmlStrings.vM());
            }
            sb.Append(OfficeOmmlStrings.vm()).Append(inner).Append(OfficeOmmlStrings.vN());
            return true;
        }
        private static bool EmitDelimited(DelimitedNucleus dm, StringBuilder sb)
        {
            StringBuilder inner = new StringBuilder();
            if (!EmitList(dm.Content, inner)) return false;
            sb.Append(OfficeOmmlStrings.vn());
            // A codepoint of 0 means no delimiter on that side, so the property is written with an empty value.
            sb.Append(OfficeOmmlStrings.vO()).Append(dm.OpenCodepoint != 0 ? Esc(char.ConvertFromUtf32(dm.OpenCodepoint)) : string.Empty).Append(OfficeOmmlStrings.aJ());
            sb.Append(OfficeOmmlStrings.vo()).Append(dm.CloseCodepoint != 0 ? Esc(char.ConvertFromUtf32(dm.CloseCodepoint)) : string.Empty).Append(OfficeOmmlStrings.aJ());
            sb.Append(OfficeOmmlStrings.vP()).Append(inner).Append(OfficeOmmlStrings.vp());
            return true;
        }
        /// <summary>
        /// Applies four string replacements in sequence to every character derived from a codepoint
        /// before it enters the markup.
        /// </summary>
        private static string Esc(string s)
        {
            return s.Replace(OfficeOmmlStrings.GC(), OfficeOmmlStrings.Ga()).Replace(OfficeOmmlStrings.GD(), OfficeOmmlStrings.GB()).Replace(OfficeOmmlStrings.ED(), OfficeOmmlStrings.Gb()).Replace(OfficeOmmlStrings.n(), OfficeOmmlStrings.Gc());
        }
    }
}
