namespace AlnoTo.Fonts;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>Type 1 charstring interpreter: draws a glyph of a decrypted Type 1 font
/// program into an <see cref="IGlyphOutlineSink"/> path. Hint operators are skipped, flex
/// is drawn as two curves, and <c>seac</c> composes an accented glyph from the base and
/// accent glyphs named by the encoding.
/// </summary>
public sealed class Type1Font
{
    private const int GlobalOpBudget = 100_000;       // total-op watchdog

    private readonly Type1Private priv;
    private readonly double[] fontMatrix;
    private readonly string[] encoding;
    private readonly double[]? weightVector;

    /// <summary>A decrypted Private section (<see cref="Type1PrivateParser"/>) plus the
    /// font's FontMatrix and charcode→glyph-name Encoding for seac composition.</summary>
    public Type1Font(double[] fontMatrix, string[] encoding, Type1Private priv,
                     double[]? weightVector = null)
    {
        this.fontMatrix = fontMatrix;
        this.encoding = encoding;
        this.priv = priv;
        this.weightVector = weightVector;
    }

    public double[] FontMatrix => fontMatrix;

    public string[] Encoding => encoding;

    public double[]? WeightVector => weightVector;

    internal Type1Font WithWeights(double[]? w) => new(FontMatrix, Encoding, priv, w);

    /// <summary>Whether the font has a charstring for <paramref name="name"/>.</summary>
    public bool HasGlyph(string name) => priv.CharStrings.ContainsKey(name);

    /// <summary>Draw glyph <paramref name="name"/> into <paramref name="sink"/> in
    /// 1000-units/em coordinates; returns the horizontal advance (unscaled; 0 if the glyph is
    /// missing). A malformed charstring leaves the outline drawn so far.</summary>
    public double DrawGlyph(string name, IGlyphOutlineSink sink)
    {
        if (!priv.CharStrings.TryGetValue(name, out byte[]? cs)) return 0;
        var st = new GlyphState { BlendWeights = WeightVector };
        try { Run(cs, sink, st, 0); }
        catch (InvalidDataException) { /* truncated glyph: the partial outline drawn so far */ }
        return st.AdvanceWidth;
    }

    private void Run(byte[] prog, IGlyphOutlineSink sink, GlyphState st, int depth)
    {
        if (depth > 20) throw new InvalidDataException("charstring subr depth exceeded");
        int i = 0;
        while (i < prog.Length)
        {
            if (++st.OperatorCount > GlobalOpBudget) throw new InvalidDataException("charstring op budget exceeded");
            int v = prog[i++];
            if (v >= 32)
            {
                double num;
                if (v <= 246) num = v - 139;
                else if (v <= 250) { if (i >= prog.Length) break; num = ((v - 247) * 256) + prog[i++] + 108; }
                else if (v <= 254) { if (i >= prog.Length) break; num = -((v - 251) * 256) - prog[i++] - 108; }
                else
                {
                    if (i + 4 > prog.Length) break;
                    num = (prog[i] << 24) | (prog[i + 1] << 16) | (prog[i + 2] << 8) | prog[i + 3];
                    i += 4;
                }
                st.operandStack.Add(num);
                continue;
            }

            if (v == 12)
            {
                if (i >= prog.Length) break;
                byte o2 = prog[i++];
                if (Op(o2, prog, sink, st, depth)) return;
                continue;
            }

            if (Op(v, sink, st, depth)) return;
        }
    }

    /// <summary>True when <paramref name="o"/> is <c>endchar</c> or <c>return</c>.</summary>
    private bool Op(int o, IGlyphOutlineSink sink, GlyphState st, int depth)
    {
        var s = st.operandStack;
        switch (o)
        {
            case 1: case 3:                                // hstem/vstem: ignored
                s.Clear(); return false;
            case 4:                                        // vmoveto
                Move(st, sink, 0, Take(s, 0, 1)); s.Clear(); return false;
            case 5:                                        // rlineto
                Line(st, sink, Take(s, 0, 2), Take(s, 1, 2)); s.Clear(); return false;
            case 6:                                        // hlineto
                Line(st, sink, Take(s, 0, 1), 0); s.Clear(); return false;
            case 7:                                        // vlineto
                Line(st, sink, 0, Take(s, 0, 1)); s.Clear(); return false;
            case 8:                                        // rrcurveto
                Curve(st, sink, Take(s, 0, 6), Take(s, 1, 6), Take(s, 2, 6),
                      Take(s, 3, 6), Take(s, 4, 6), Take(s, 5, 6)); s.Clear(); return false;
            case 9:                                        // closepath
                s.Clear(); return false;
            case 10:                                       // callsubr
                if (s.Count > 0)
                {
                    int idx = (int)s[^1]; s.RemoveAt(s.Count - 1);
                    if (idx >= 0 && idx < priv.Subrs.Count) Run(priv.Subrs[idx], sink, st, depth + 1);
                }
                return false;
            case 11:                                       // return
                return true;
            case 13:                                       // hsbw
                st.CurrentX = st.OriginX + Take(s, 0, 2); st.CurrentY = st.OriginY; st.SideBearing = st.CurrentX; st.AdvanceWidth = Take(s, 1, 2);
                s.Clear(); return false;
            case 14:                                       // endchar
                return true;
            case 21:                                       // rmoveto
                Move(st, sink, Take(s, 0, 2), Take(s, 1, 2)); s.Clear(); return false;
            case 22:                                       // hmoveto
                Move(st, sink, Take(s, 0, 1), 0); s.Clear(); return false;
            case 30:                                       // vhcurveto
                Curve(st, sink, 0, Take(s, 0, 4), Take(s, 1, 4), Take(s, 2, 4), Take(s, 3, 4), 0);
                s.Clear(); return false;
            case 31:                                       // hvcurveto
                Curve(st, sink, Take(s, 0, 4), 0, Take(s, 1, 4), Take(s, 2, 4), 0, Take(s, 3, 4));
                s.Clear(); return false;
            default:
                s.Clear(); return false;
        }
    }

    /// <summary>Two-byte (<c>12 x</c>) operators.</summary>
    private bool Op(int o, byte[] prog, IGlyphOutlineSink sink, GlyphState st, int depth)
    {
        var s = st.operandStack;
        switch (o)
        {
            case 0: case 1: case 2: // dotsection/vstem3/hstem3: ignored
                s.Clear(); return false;
            case 6:                                        // seac
                double asb = Take(s, 0, 5), adx = Take(s, 1, 5), ady = Take(s, 2, 5);
                int bchar = (int)Take(s, 3, 5), achar = (int)Take(s, 4, 5);
                s.Clear();
                ComposeSeac(sink, st, adx, asb, ady, achar, bchar, depth);
                return true;                               // seac ends the glyph
            case 7:                                        // sbw
                st.CurrentX = st.OriginX + Take(s, 0, 4); st.CurrentY = st.OriginY + Take(s, 1, 4); st.SideBearing = st.CurrentX;
                st.AdvanceWidth = Take(s, 2, 4); s.Clear(); return false;
            case 12:                                       // div
                if (s.Count >= 2)
                {
                    double b = s[^1], a = s[^2];
                    s.RemoveRange(s.Count - 2, 2);
                    s.Add(b == 0 ? 0 : a / b);
                }
                return false;
            case 16:                                       // callothersubr
                ArgCallOtherSubr(st, sink);
                return false;
            case 17:                                       // pop
                st.operandStack.Add(st.returnStack.Count > 0 ? Pop(st.returnStack) : 0);
                return false;
            case 33:                                       // setcurrentpoint
                if (s.Count >= 2) { st.CurrentX = s[^2]; st.CurrentY = s[^1]; }
                s.Clear(); return false;
            default:
                s.Clear(); return false;
        }
    }

    /// <summary>Flex arguments arrive via <c>callothersubr</c> 0/1/2 and <c>pop</c>; the
    /// captured flex points are drawn as two curves.</summary>
    private static void ArgCallOtherSubr(GlyphState st, IGlyphOutlineSink sink)
    {
        var s = st.operandStack;
        if (s.Count < 2) { s.Clear(); return; }
        int othersubr = (int)Pop(s);
        int argCount = (int)Pop(s);
        argCount = Math.Clamp(argCount, 0, s.Count);
        var args = new List<double>(argCount);
        for (int k = 0; k < argCount; k++) args.Insert(0, Pop(s));

        switch (othersubr)
        {
            case 1:
                st.InFlex = true; st.flexPoints.Clear();
                return;
            case 0:
                st.InFlex = false;
                if (st.flexPoints.Count >= 7)
                {
                    var p = st.flexPoints;
                    sink.CurveTo(p[1].X, p[1].Y, p[2].X, p[2].Y, p[3].X, p[3].Y);
                    sink.CurveTo(p[4].X, p[4].Y, p[5].X, p[5].Y, p[6].X, p[6].Y);
                    st.CurrentX = p[6].X; st.CurrentY = p[6].Y;
                }
                if (args.Count >= 3) { st.returnStack.Add(args[2]); st.returnStack.Add(args[1]); }   // flex end point for the following pops
                return;
            case 3:
                st.returnStack.Add(args.Count > 0 ? args[0] : 3);            // hint replacement → 3
                return;
            case 2:
                return;                                  // flex control point: arguments replaced later
            default:
                // Other subrs: a weighted sum when the argument count matches the blend
                // weights, otherwise the arguments are handed back for 'pop'.
                double[]? wv = st.BlendWeights;
                if (wv != null && wv.Length > 0 && args.Count == wv.Length)
                {
                    double sum = 0;
                    for (int k = 0; k < args.Count; k++) sum += args[k] * wv[k];
                    st.returnStack.Add(sum);
                }
                else
                    for (int k = args.Count - 1; k >= 0; k--) st.returnStack.Add(args[k]);
                break;
        }
    }

    private void ComposeSeac(IGlyphOutlineSink sink, GlyphState st, double adx, double asb,
                             double ady, int achar, int bchar, int depth)
    {
        string? bname = bchar is >= 0 and < 256 ? Encoding[bchar] : null;
        string? aname = achar is >= 0 and < 256 ? Encoding[achar] : null;
        if (bname != null && priv.CharStrings.TryGetValue(bname, out byte[]? b))
        {
            var sb = new GlyphState { CurrentX = st.SideBearing, CurrentY = 0, SideBearing = st.SideBearing, BlendWeights = st.BlendWeights, OperatorCount = st.OperatorCount };
            Run(b, sink, sb, depth + 1);            // base glyph, at the composition origin
            st.OperatorCount = sb.OperatorCount;
        }
        if (aname != null && priv.CharStrings.TryGetValue(aname, out byte[]? a))
        {
            double ax = adx - asb + st.SideBearing, ay = ady;   // accent origin
            var sa = new GlyphState { CurrentX = ax, CurrentY = ay, OriginX = ax, OriginY = ay, SideBearing = ax, BlendWeights = st.BlendWeights, OperatorCount = st.OperatorCount };
            Run(a, sink, sa, depth + 1);
            st.OperatorCount = sa.OperatorCount;
        }
    }

    private static void Move(GlyphState st, IGlyphOutlineSink sink, double dx, double dy)
    {
        st.CurrentX += dx; st.CurrentY += dy;
        if (st.InFlex) st.flexPoints.Add((st.CurrentX, st.CurrentY));          // capture only
        else sink.MoveTo(st.CurrentX, st.CurrentY);
    }

    private static void Line(GlyphState st, IGlyphOutlineSink sink, double dx, double dy)
    {
        st.CurrentX += dx; st.CurrentY += dy;
        sink.LineTo(st.CurrentX, st.CurrentY);
    }

    private static void Curve(GlyphState st, IGlyphOutlineSink sink,
                              double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
    {
        double x1 = st.CurrentX + dx1, y1 = st.CurrentY + dy1;
        double x2 = x1 + dx2, y2 = y1 + dy2;
        double x3 = x2 + dx3, y3 = y2 + dy3;
        sink.CurveTo(x1, y1, x2, y2, x3, y3);
        st.CurrentX = x3; st.CurrentY = y3;
    }

    /// <summary>Take argument <paramref name="index"/> of an operator's LAST
    /// <paramref name="count"/> stack values (extra leading operands are ignored; a missing
    /// operand reads as 0).</summary>
    private static double Take(List<double> s, int index, int count)
    {
        int pos = s.Count - count + index;
        return pos >= 0 && pos < s.Count ? s[pos] : 0;
    }

    private static double Pop(List<double> s)
    {
        double v = s[^1];
        s.RemoveAt(s.Count - 1);
        return v;
    }

    private sealed class GlyphState
    {
        public double CurrentX, CurrentY, AdvanceWidth, SideBearing;
        public double OriginX, OriginY;   // glyph origin that hsbw/sbw offsets are relative to
        public int OperatorCount;
        public bool InFlex;
        /// <summary>Weights for other-subr arguments (see <c>WithWeights</c>);
        /// null = arguments pass through unchanged.</summary>
        public double[]? BlendWeights;
        public readonly List<double> operandStack = new(48);   // spec: interpreter stack ≤48
        public readonly List<double> returnStack = new(8);  // PostScript-escape stack (flex args)
        public readonly List<(double X, double Y)> flexPoints = new(8);
    }
}
