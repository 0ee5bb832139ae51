/*
 * Interprets the CharStrings of a parsed Type 1 font and replays their outlines onto an
 * IGlyphOutlineSink. DrawGlyph looks up the glyph's byte program and creates a fresh State. It
 * hands both to Run, which pushes decoded numbers onto the operand stack and passes single-byte
 * codes to Operator and 12-prefixed codes to Escape. Path operators go through Move, Line and
 * Curve, which keep the current point in State. callsubr and seac re-enter Run one level deeper.
 * CallOtherSubr collects flex points and feeds a second stack that pop reads back; a malformed
 * program raises InvalidDataException, which DrawGlyph catches.
 */
namespace AlnoTo.Fonts;

/// <summary>
/// Eine parsede Type-1-Schrift: Glyphen als CharStrings, Schriftmatrix und Encoding.
/// </summary>
public sealed class Type1Font
{
    /// <summary>
    /// Budget of decoded tokens per DrawGlyph call. It counts across subroutines and seac parts
    /// because the counter lives in State and is carried over; going past it throws
    /// InvalidDataException.
    /// </summary>
    private const int MaxOps = 100_000;
    /// <summary>
    /// Holds CharStrings and Subrs; copies made by WithWeightVector receive this same object, so
    /// they share the glyph data.
    /// </summary>
    private readonly Type1Private _private;

    /// <summary>
    /// Stores the arrays as given, without copying them. With a null weight vector, CallOtherSubr
    /// never blends and only passes arguments through.
    /// </summary>
    public Type1Font(
        double[] fontMatrix,
        string[] encoding,
        Type1Private priv,
        double[]? weightVector = null)
    {
        FontMatrix = fontMatrix;
        Encoding = encoding;
        _private = priv;
        WeightVector = weightVector;
    }

    /// <summary>Schriftmatrix (A): Glyph<c>-Einheit x' = A·(x,y)+(e,f)</c>.</summary>
    public double[] FontMatrix { get; }

    /// <summary>Standard-Encoding (intern): 256 Zeichennamen, <c>null</c> wo leer.</summary>
    public string[] Encoding { get; }

    /// <summary>
    /// Wichtungsvektor einer Multiple-Master-Produktschrift – Instanz-Zustand, kein Teil
    /// der Schrift: ein geteiltes Objekt liesse parallele Render-Jobs denselben Ivar benutzen.
    /// </summary>
    public double[]? WeightVector { get; }

    /// <summary>
    /// Eine Kopie dieser (gecachten) Schrift mit eigenem Wichtungsvektor; <c>null</c> setzt
    /// die Mittelwerte wieder ein.
    /// </summary>
    internal Type1Font WithWeightVector(double[]? weightVector) =>
        new(FontMatrix, Encoding, this._private, weightVector);

    /// <summary>Hat die Schrift einen Glyph namens <paramref name="name"/>?</summary>
    public bool HasGlyph(string name) => this._private.CharStrings.ContainsKey(name);

    /// <summary>
    /// Zeichnet die Kontur eines Glyphen in Schriftmatrix-Einheiten. Gibt die Vorschubbreite
    /// zurück (0 bei unbekanntem oder fehlerhaftem Glyphen).
    /// </summary>
    public double DrawGlyph(string name, IGlyphOutlineSink sink)
    {
        // An unknown name returns a zero advance and never touches the sink.
        if (!this._private.CharStrings.TryGetValue(name, out var cs)) return 0;
        // Because each call gets a new State, no stack, current point or flex data carries over
        // from an earlier glyph; only the weight vector is copied in.
        var st = new State { WeightVector = WeightVector };
        // Depth starts at 0. If an exception is thrown midway, the segments already emitted stay
        // in the sink, and the width is whatever hsbw or sbw had set, or 0 if neither ran.
        try { Run(cs, sink, st, 0); }
        catch (InvalidDataException) { /* defekter CharString: nimm, was gezeichnet wurde */ }
        return st.Width;
    }

    /// <summary>
    /// A true result from Operator or Escape ends this call only, so a return or endchar inside a
    /// subroutine resumes the caller's loop right after its callsubr.
    /// </summary>
    private void Run(byte[] cs, IGlyphOutlineSink sink, State st, int depth)
    {
        // Limits callsubr and seac nesting to depths 0 through 20.
        if (depth > 20) throw new InvalidDataException("Type1: CharString-Rekursion zu tief.");
        var i = 0;
        while (i < cs.Length)
        {
            // Every token, number or operator, counts toward MaxOps.
            if (++st.Ops > MaxOps) throw new InvalidDataException("Type1: zu viele CharString-Operationen.");
            var b0 = cs[i++];

            // Bytes 32 to 255 start a number; anything below 32 is an operator.
            if (b0 >= 32)
            {
                double v;
                // One-byte form: 32 gives -107, 139 gives 0 and 246 gives 107.
                if (b0 <= 246) v = b0 - 139;
                else if (b0 <= 250)
                {
                    // A number cut off at the end of the program ends decoding quietly instead of
                    // throwing.
                    if (i >= cs.Length) break;
                    // Two-byte positive form, 108 to 1131: 248 followed by 10 gives (1<<8)+10+108
                    // = 374.
                    v = ((b0 - 247) << 8) + cs[i++] + 108;
                }
                else if (b0 <= 254)
                {
                    if (i >= cs.Length) break;
                    // Negative mirror: 251 followed by 0 gives -108, and 254 followed by 255 gives
                    // -(768+255+108) = -1131.
                    v = -((b0 - 251) << 8) - cs[i++] - 108;
                }
                else // 255: 32-Bit-Ganzzahl
                {
                    if (i + 4 > cs.Length) break;
                    // Reads four bytes, most significant first. The int shift carries the top bit
                    // into the sign, so the result is a signed 32-bit value.
                    v = (cs[i] << 24) | (cs[i + 1] << 16) | (cs[i + 2] << 8) | cs[i + 3];
                    i += 4;
                }
                st.Stack.Add(v);
                continue;
            }

            // 12 is the escape prefix: the following byte selects the two-byte operator, and if
            // that byte is missing, decoding ends.
            if (b0 == 12)
            {
                if (i >= cs.Length) break;
                var b1 = cs[i++];
                if (Escape(b1, cs, sink, st, depth)) return;
                continue;
            }

            if (Operator(b0, sink, st, depth)) return;
        }
    }

    /// <summary>Einzel-Byte-Operatoren; <c>true</c> = Glyph zu Ende (<c>endchar</c>).</summary>
    private bool Operator(int op, IGlyphOutlineSink sink, State st, int depth)
    {
        // Operators read their arguments from the top of the shared stack through Arg and then
        // clear it, which discards any surplus entries below. Hint operators only clear.
        var s = st.Stack;
        switch (op)
        {
            case 1: case 3: // hstem, vstem: Stemmhinweise ohne Konturwirkung
                s.Clear();
                return false;
            case 4: // vmoveto
                Move(st, sink, 0, Arg(s, 0, 1));
                s.Clear();
                return false;
            case 5: // rlineto
                Line(st, sink, Arg(s, 0, 2), Arg(s, 1, 2));
                s.Clear();
                return false;
            case 6: // hlineto
                Line(st, sink, Arg(s, 0, 1), 0);
                s.Clear();
                return false;
            case 7: // vlineto
                Line(st, sink, 0, Arg(s, 0, 1));
                s.Clear();
                return false;
            case 8: // rrcurveto
                Curve(st, sink, Arg(s, 0, 6), Arg(s, 1, 6), Arg(s, 2, 6), Arg(s, 3, 6), Arg(s, 4, 6), Arg(s, 5, 6));
                s.Clear();
                return false;
            case 9: // closepath
                s.Clear();
                return false;
            case 10: // callsubr
                // An empty stack makes callsubr a no-op. Otherwise the top value is truncated to
                // an int and removed, and an index outside Subrs is skipped. Values below it stay
                // on the shared stack as the subroutine's arguments.
                if (s.Count == 0) return false;
                var idx = (int)s[^1];
                s.RemoveAt(s.Count - 1);
                if (idx >= 0 && idx < this._private.Subrs.Count)
                    Run(this._private.Subrs[idx], sink, st, depth + 1);
                return false;
            case 11: // return
                return true;
            case 13: // hsbw: sbx wx; setzt den Startpunkt auf den linken Seitenrand
                // Places the current point at OriginX + sbx and OriginY. Those origins are zero
                // except for the accent part of seac, so only there is the start shifted.
                st.X = st.OriginX + Arg(s, 0, 2);
                st.Y = st.OriginY;
                // Kept so that seac can position its base and accent glyphs.
                st.SideBearingX = st.X;
                st.Width = Arg(s, 1, 2);
                s.Clear();
                return false;
            case 14: // endchar
                return true;
            case 21: // rmoveto
                Move(st, sink, Arg(s, 0, 2), Arg(s, 1, 2));
                s.Clear();
                return false;
            case 22: // hmoveto
                Move(st, sink, Arg(s, 0, 1), 0);
                s.Clear();
                return false;
            case 30: // vhcurveto
                // First tangent vertical, last horizontal, hence the zero dx1 and dy3; hvcurveto
                // below is the mirror case.
                Curve(st, sink, 0, Arg(s, 0, 4), Arg(s, 1, 4), Arg(s, 2, 4), Arg(s, 3, 4), 0);
                s.Clear();
                return false;
            case 31: // hvcurveto
                Curve(st, sink, Arg(s, 0, 4), 0, Arg(s, 1, 4), Arg(s, 2, 4), 0, Arg(s, 3, 4));
                s.Clear();
                return false;
            // Unknown operators drop their operands and decoding continues.
            default:
                s.Clear();
                return false;
        }
    }

    /// <summary>Zwei-Byte-Operatoren (<c>12 x</c>).</summary>
    private bool Escape(int op2, byte[] cs, IGlyphOutlineSink sink, State st, int depth)
    {
        var s = st.Stack;
        switch (op2)
        {
            case 0: case 1: case 2: // dotsection, vstem3, hstem3
                s.Clear();
                return false;
            case 6: // seac: zusammengesetzter Akzentglyph
            {
                // The five seac arguments are the last five stack entries. Missing ones read as 0,
                // which selects encoding position 0.
                var asb = Arg(s, 0, 5);
                var adx = Arg(s, 1, 5);
                var ady = Arg(s, 2, 5);
                var bchar = (int)Arg(s, 3, 5);
                var achar = (int)Arg(s, 4, 5);
                s.Clear();
                Seac(sink, st, asb, adx, ady, bchar, achar, depth);
                return true; // seac beendet den Glyphen
            }
            case 7: // sbw: sbx sby wx wy
                // Like hsbw, but with a vertical side bearing; only the horizontal width is kept.
                st.X = st.OriginX + Arg(s, 0, 4);
                st.Y = st.OriginY + Arg(s, 1, 4);
                st.SideBearingX = st.X;
                st.Width = Arg(s, 2, 4);
                s.Clear();
                return false;
            case 12: // div
                // Replaces the top two entries with second divided by top, e.g. 10 2 div leaves 5.
                // A zero divisor yields 0, and fewer than two entries leave the stack unchanged.
                if (s.Count >= 2)
                {
                    var d = s[^1];
                    var n = s[^2];
                    s.RemoveRange(s.Count - 2, 2);
                    s.Add(d == 0 ? 0 : n / d);
                }
                return false;
            case 16: // callothersubr
                CallOtherSubr(st, sink);
                return false;
            case 17: // pop
                // Moves the next waiting PsStack value onto the operand stack, or 0 if none is
                // waiting. The stack is not cleared because this value feeds the following
                // operator.
                st.Stack.Add(st.PsStack.Count > 0 ? Pop(st.PsStack) : 0);
                return false;
            case 33: // setcurrentpoint
                if (s.Count >= 2)
                {
                    // Coordinates are absolute, not offsets, and no move reaches the sink.
                    st.X = s[^2];
                    st.Y = s[^1];
                }
                s.Clear();
                return false;
            default:
                s.Clear();
                return false;
        }
    }

    /// <summary>
    /// Othersubr-Aufrufe: Flex (0, 1) und Hint-Ersatz (3) werden ausgewertet; alle übrigen
    /// werden mit dem WeightVector gemischt oder unverändert auf den PostScript-Stapel gelegt.
    /// </summary>
    private static void CallOtherSubr(State st, IGlyphOutlineSink sink)
    {
        var s = st.Stack;
        // The othersubr number and argument count must both be on top; otherwise the whole stack
        // is dropped.
        if (s.Count < 2) { s.Clear(); return; }
        var index = (int)Pop(s);
        int n = (int)Pop(s);
        // The count is clamped to what remains: a count of 5 over only 2 entries takes those 2,
        // and a negative count takes none.
        n = Math.Clamp(n, 0, s.Count);
        var args = new List<double>(n);
        // Inserting at the front restores stack order: for a stack a b 2 7 the index is 7, n is 2
        // and args becomes [a, b].
        for (var k = 0; k < n; k++) args.Insert(0, Pop(s));

        switch (index)
        {
            case 1: // Flex starten
                // While InFlex is set, Move stores points instead of drawing them.
                st.InFlex = true;
                st.FlexPoints.Clear();
                break;

            case 0: // Flex abschliessen: den Sammelpfad als zwei Kurven zeichnen
                st.InFlex = false;
                // The first collected point is the reference point and is not drawn; points 1 to 6
                // become the two curves. With fewer than seven points, nothing is drawn.
                if (st.FlexPoints.Count >= 7)
                {
                    var p = st.FlexPoints;
                    sink.CurveTo(p[1].X, p[1].Y, p[2].X, p[2].Y, p[3].X, p[3].Y);
                    sink.CurveTo(p[4].X, p[4].Y, p[5].X, p[5].Y, p[6].X, p[6].Y);
                    st.X = p[6].X;
                    st.Y = p[6].Y;
                }
                // Pushes args[2] and then args[1], so two pops return args[1] first and then
                // args[2].
                if (args.Count >= 3)
                {
                    st.PsStack.Add(args[2]);
                    st.PsStack.Add(args[1]);
                }
                break;

            case 3: // Hint-Ersatz: ein Wert, der auf den Stapel gehoert
                // Leaves the first argument, or 3 if there is none, for a following pop.
                st.PsStack.Add(args.Count > 0 ? args[0] : 3);
                break;

            case 2: // Flex-Zwischenpunkt: leer quittieren
                break;

            default: // alles uebrige (WeightVector, Hinweise ab OtherSubr-Nummer 6)
                var w = st.WeightVector;
                // Blends only when the argument count equals the vector length: args [100, 140]
                // with weights [0.25, 0.75] push 25 + 105 = 130.
                if (w is { Length: > 0 } && args.Count == w.Length)
                {
                    var blended = 0d;
                    for (var k = 0; k < args.Count; k++) blended += args[k] * w[k];
                    st.PsStack.Add(blended);
                }
                else
                {
                    // Pushed in reverse so that successive pops return the arguments in their
                    // original order.
                    for (var k = args.Count - 1; k >= 0; k--) st.PsStack.Add(args[k]);
                }
                break;
        }
    }

    /// <summary>
    /// seac: baut einen zusammengesetzten Glyphen (Grundzeichen + Akzent) aus den
    /// Zeichennamen zweier Encoding-Positionen.
    /// </summary>
    private void Seac(IGlyphOutlineSink sink, State st,
        double asb, double adx, double ady, int bchar, int achar, int depth)
    {
        // Indizes ausserhalb 0..255 ergeben keinen Zeichennamen.
        var baseName = bchar >= 0 && bchar < 256 ? Encoding[bchar] : null;
        var accentName = achar >= 0 && achar < 256 ? Encoding[achar] : null;

        // The base glyph runs in its own State, and its hsbw sets the start to its own side
        // bearing because OriginX stays 0. Its width is discarded, so the advance comes from the
        // outer glyph. Copying Ops in and back makes both parts share one budget.
        if (baseName != null && this._private.CharStrings.TryGetValue(baseName, out var baseCs))
        {
            var baseState = new State { X = st.SideBearingX, Y = 0, SideBearingX = st.SideBearingX, WeightVector = st.WeightVector, Ops = st.Ops };
            Run(baseCs, sink, baseState, depth + 1);
            st.Ops = baseState.Ops;
        }
        if (accentName != null && this._private.CharStrings.TryGetValue(accentName, out var accentCs))
        {
            // Accent origin is ox = adx - asb + outer side bearing; for example adx 100, asb 20
            // and side bearing 30 give 110. The accent's hsbw then adds its own side bearing to
            // that origin, and ady shifts it vertically.
            var ox = adx - asb + st.SideBearingX;
            var accentState = new State { X = ox, Y = ady, SideBearingX = ox, WeightVector = st.WeightVector, Ops = st.Ops, OriginX = ox, OriginY = ady };
            Run(accentCs, sink, accentState, depth + 1);
            st.Ops = accentState.Ops;
        }
    }

    // --- Pfadbefehle: Flex-Glieder werden gesammelt, statt gezeichnet zu werden ---

    private static void Move(State st, IGlyphOutlineSink sink, double dx, double dy)
    {
        // Move, Line and Curve take offsets from the current point in State and leave it at the
        // new end point.
        st.X += dx;
        st.Y += dy;
        // During flex, the absolute point is stored for CallOtherSubr case 0 instead of reaching
        // the sink.
        if (st.InFlex) st.FlexPoints.Add((st.X, st.Y));
        else sink.MoveTo(st.X, st.Y);
    }

    private static void Line(State st, IGlyphOutlineSink sink, double dx, double dy)
    {
        st.X += dx;
        st.Y += dy;
        sink.LineTo(st.X, st.Y);
    }

    private static void Curve(State st, IGlyphOutlineSink sink,
        double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
    {
        // Each control offset is relative to the previous control point, not to the start, so
        // rrcurveto 10 0 10 0 10 0 from (0,0) ends at (30,0).
        var x1 = st.X + dx1;
        var y1 = st.Y + dy1;
        var x2 = x1 + dx2;
        var y2 = y1 + dy2;
        var x3 = x2 + dx3;
        var y3 = y2 + dy3;
        sink.CurveTo(x1, y1, x2, y2, x3, y3);
        st.X = x3;
        st.Y = y3;
    }

    /// <summary>Argument <paramref name="index"/> der letzten <paramref name="expected"/> (dehnt defekte Glyphen: fehlende Argumente werden 0).</summary>
    private static double Arg(List<double> s, int index, int expected)
    {
        // Counts from the top: with [a, b, c] and expected 2, index 0 reads b and index 1 reads c.
        // With only [c], index 0 falls below the stack and reads 0, while index 1 reads c.
        var at = s.Count - expected + index;
        return at >= 0 && at < s.Count ? s[at] : 0;
    }

    private static double Pop(List<double> s)
    {
        // Throws on an empty list; each caller checks the count beforehand.
        var v = s[^1];
        s.RemoveAt(s.Count - 1);
        return v;
    }

    /// <summary>Laufzustand eines Glyphen.</summary>
    private sealed class State
    {
        /// <summary>
        /// Operand stack shared by the glyph and every subroutine it calls.
        /// </summary>
        public readonly List<double> Stack = new(48);
        /// <summary>
        /// Results of othersubr calls, read back one at a time by pop.
        /// </summary>
        public readonly List<double> PsStack = new(8);
        /// <summary>
        /// Absolute points gathered between flex start and flex end.
        /// </summary>
        public readonly List<(double X, double Y)> FlexPoints = new(8);
        /// <summary>
        /// Current point plus the values recorded by hsbw or sbw, in glyph units.
        /// </summary>
        public double X, Y, Width, SideBearingX;
        /// <summary>
        /// Offset added by hsbw and sbw; nonzero only for the accent part of seac.
        /// </summary>
        public double OriginX, OriginY;
        public int Ops;
        public bool InFlex;
        public double[]? WeightVector;
    }
}
