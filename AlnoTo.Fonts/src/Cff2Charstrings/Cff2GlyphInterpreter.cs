/*
 * Turns one CFF2 glyph charstring into a list of absolute move, line, cubic curve and close
 * commands. BuildOutline picks the glyph's local subroutines through its font-dict index. Run then
 * decodes bytes, pushing operands onto a shared stack that each operator consumes, and recurses
 * into subroutines. The drawing helpers track the current point in _x and _y and append to
 * _commands. Blend folds region deltas into operands using the weight array chosen by vsindex.
 * None of this state is reset, so one instance builds one glyph; Cff2Instancer creates a new
 * interpreter for each glyph index.
 */
using System.Buffers.Binary;
using AlnoTo.Fonts;

namespace Cff2Charstrings;

/// <summary>
/// Type2 charstring interpreter that instantiates a CFF2 charstring at a
/// given normalized coordinate, optionally applying blend vectors.
/// </summary>
internal sealed class Cff2GlyphInterpreter(byte[] cs, VariationStore cff, IReadOnlyList<double[]> normCoords)
{
    private readonly List<double> _stack = [];
    private readonly List<Cff2PathCommand> _commands = [];
    private double _x, _y;
    private int _numHints;
    private int _vsIndex;
    /// <summary>
    /// Starts with the array for vsindex 0, giving one weight per delta that blend reads for each
    /// operand; it is empty when the list is empty.
    /// </summary>
    private double[] _blend = normCoords.Count > 0 ? normCoords[0] : [];
    private IReadOnlyList<(int Off, int Len)> _localSubrs = [];
    private bool _open, _done;

    /// <summary>
    /// Bias added to the signed subroutine index operand: with 100 subrs, operand -107 plus 107
    /// selects subr 0; 2000 subrs use 1131 and 40000 use 32768.
    /// </summary>
    private static int SubrBias(int count) => count < 1240 ? 107 : count < 33900 ? 1131 : 32768;

    /// <summary>
    /// Call once per instance, because the stack, current point, commands and done flag carry over
    /// between calls.
    /// </summary>
    public Cff2GlyphOutline BuildOutline(int glyphIndex)
    {
        // Font Dict Select: glyph index -> FDArray entry -> Private DICT -> local Subrs.
        int fd = glyphIndex < cff.GlyphFontIndices.Length ? cff.GlyphFontIndices[glyphIndex] : 0;
        _localSubrs = fd < cff.LocalSubrRanges.Count ? cff.LocalSubrRanges[fd] : [];
        var (off, len) = cff.CharStringRanges[glyphIndex];
        Run(off, len, 0);
        // Ends the last contour, which only a later moveto would otherwise close.
        Close();
        return new Cff2GlyphOutline(_commands);
    }

    private void Run(int off, int len, int depth)
    {
        // The depth cap of 64 bounds nested subroutine calls; _done, set by endchar, also stops
        // callers that resume after a nested Run returns.
        if (depth > 64 || _done) return;
        if (off < 0 || len <= 0 || off >= cs.Length) return;
        var s = (ReadOnlySpan<byte>)cs;
        // Widening to long keeps off + len from overflowing, and end is clamped to the buffer.
        int i = off, end = (int)Math.Min((long)off + len, s.Length);
        while (i < end && !_done)
        {
            byte b0 = s[i];
            if (b0 >= 32 || b0 == 28)
            {
                // A number cut off by the end of the range abandons the rest of this charstring or
                // subroutine.
                if (i + NumberSize(b0) > end) return;
                i = ReadNumber(s, i); continue;
            }
            i++;
            switch (b0)
            {
                // Stem operators draw nothing; they only count hint pairs so that hintmask knows
                // its mask length.
                case 1: case 3: case 18: case 23: _numHints += _stack.Count / 2; _stack.Clear(); break;
                // Implicit vertical stems left on the stack are counted first, then one mask bit
                // per hint is skipped, rounded up to bytes: 10 hints skip 2 bytes.
                case 19: case 20: _numHints += _stack.Count / 2; _stack.Clear(); i += (_numHints + 7) / 8; break;
                // No width operand is expected, so the first operand is the delta; a missing
                // operand reads as 0 through Arg.
                case 21: Move(_x + Arg(0), _y + Arg(1)); _stack.Clear(); break;
                case 22: Move(_x + Arg(0), _y); _stack.Clear(); break;
                case 4: Move(_x, _y + Arg(0)); _stack.Clear(); break;
                case 5: for (int k = 0; k + 1 < _stack.Count; k += 2) Line(_x + _stack[k], _y + _stack[k + 1]); _stack.Clear(); break;
                case 6: Alternating(true); break;
                case 7: Alternating(false); break;
                case 8: for (int k = 0; k + 5 < _stack.Count; k += 6) Curve(_stack[k], _stack[k + 1], _stack[k + 2], _stack[k + 3], _stack[k + 4], _stack[k + 5]); _stack.Clear(); break;
                // Every full group of six before the last two operands is a curve, and the final
                // pair is a line: 8 operands give one curve from 0–5, then a line from 6–7.
                case 24: { int k = 0; for (; k + 5 < _stack.Count - 2; k += 6) Curve(_stack[k], _stack[k + 1], _stack[k + 2], _stack[k + 3], _stack[k + 4], _stack[k + 5]); Line(_x + _stack[k], _y + _stack[k + 1]); _stack.Clear(); } break;
                // Pairs are lines until six operands remain, and those form the closing curve: 10
                // operands give two lines, then a curve.
                case 25: { int k = 0; for (; k + 1 < _stack.Count - 6; k += 2) Line(_x + _stack[k], _y + _stack[k + 1]); Curve(_stack[k], _stack[k + 1], _stack[k + 2], _stack[k + 3], _stack[k + 4], _stack[k + 5]); _stack.Clear(); } break;
                case 26: VhVv(); break;
                case 27: HhVv(); break;
                case 30: Hv(true); break;
                case 31: Hv(false); break;
                case 10: CallLocal(_localSubrs, depth); break;
                case 29: CallLocal(cff.GlobalSubrRanges, depth); break;
                // Ends only this Run; the caller continues with the shared stack.
                case 11: return; // return from subroutine
                case 14: _done = true; return; // endchar
                case 15: // vsindex
                    if (_stack.Count > 0)
                    {
                        // Later blend operators use the weight array this index selects; an
                        // out-of-range index leaves no weights, so blended values keep their
                        // defaults.
                        _vsIndex = (int)_stack[^1];
                        _blend = _vsIndex >= 0 && _vsIndex < normCoords.Count ? normCoords[_vsIndex] : [];
                    }
                    _stack.Clear();
                    break;
                case 16: Blend(); break;
                case 12:
                    if (i >= end) break;
                    // The byte after 12 selects a flex variant; an escape at the end of the range
                    // is ignored.
                    ExecuteDoubleByte(s[i]); i++;
                    break;
                default: _stack.Clear(); break;
            }
        }
    }
    private void ExecuteDoubleByte(int e) {
        switch (e) {
            // The second curve's dy is the negated dy2, so the end y equals the start y.
            case 34: if (_stack.Count >= 7) { Curve(_stack[0], 0, _stack[1], _stack[2], _stack[3], 0); Curve(_stack[4], 0, _stack[5], -_stack[2], _stack[6], 0); } _stack.Clear(); break;
            // The final dy is the negated sum of the other dy values, returning to the starting y.
            case 36: if (_stack.Count >= 9) { Curve(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], 0); Curve(_stack[5], 0, _stack[6], _stack[7], _stack[8], -(_stack[1] + _stack[3] + _stack[7])); } _stack.Clear(); break;
            case 35: if (_stack.Count >= 12) { Curve(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]); Curve(_stack[6], _stack[7], _stack[8], _stack[9], _stack[10], _stack[11]); } _stack.Clear(); break;
            // Whichever summed delta is larger decides whether the last operand is dx6 or dy6, and
            // the other undoes the sum: xs 100 and ys 10 make it dx6, with dy6 set to -10.
            case 37: if (_stack.Count >= 11) { double xs = _stack[0] + _stack[2] + _stack[4] + _stack[6] + _stack[8], ys = _stack[1] + _stack[3] + _stack[5] + _stack[7] + _stack[9]; Curve(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]); if (Math.Abs(xs) > Math.Abs(ys)) Curve(_stack[6], _stack[7], _stack[8], _stack[9], _stack[10], -ys); else Curve(_stack[6], _stack[7], _stack[8], _stack[9], -xs, _stack[10]); } _stack.Clear(); break;
            default: _stack.Clear(); break;
        } }
    private void CallLocal(IReadOnlyList<(int Off, int Len)> subrs, int depth) {
        if (_stack.Count == 0) return;
        // The index is popped before the call, so the subroutine sees only the operands below it;
        // an out-of-range index is skipped.
        int index = (int)_stack[^1] + SubrBias(subrs.Count);
        _stack.RemoveAt(_stack.Count - 1);
        if (index >= 0 && index < subrs.Count) { var (o, l) = subrs[index]; Run(o, l, depth + 1); }
    }
    private void Blend() {
        if (_stack.Count == 0) return;
        int n = (int)_stack[^1]; _stack.RemoveAt(_stack.Count - 1);
        // The stack must hold n defaults plus n*c deltas, where c is the weight count; with too
        // few values only n is popped.
        int c = _blend.Length; int needed = n + n * c; if (n <= 0 || needed > _stack.Count) return;
        int baseIdx = _stack.Count - needed;
        var result = new double[n];
        for (int k = 0; k < n; k++) {
            double v = _stack[baseIdx + k];
            // With n 2, c 1 and weight 0.5, the stack a b da db 2 becomes a+0.5da, b+0.5db.
            for (int j = 0; j < c; j++) v += _stack[baseIdx + n + k * c + j] * _blend[j];
            result[k] = v;
        }
        _stack.RemoveRange(baseIdx, needed);
        _stack.AddRange(result);
    }

    // --- Type2 operator implementations -------------

    private void Alternating(bool horizontal)
    {
        bool h = horizontal;
        // h flips for each operand, so hlineto with 3 operands draws horizontal, vertical,
        // horizontal.
        for (int k = 0; k < _stack.Count; k++, h = !h)
            if (h) Line(_x + _stack[k], _y); else Line(_x, _y + _stack[k]);
        _stack.Clear();
    }

    private void VhVv()
    {
        int k = 0; double leading = 0;
        // A spare leading operand (count % 4 == 1) becomes the first curve's dx1 only.
        if (_stack.Count % 4 == 1) { leading = _stack[0]; k = 1; }
        for (; k + 3 < _stack.Count; k += 4)
        {
            Curve(leading, _stack[k], _stack[k + 1], _stack[k + 2], 0, _stack[k + 3]);
            leading = 0;
        }
        _stack.Clear();
    }

    private void HhVv()
    {
        int k = 0; double leading = 0;
        // Here the spare leading operand becomes the first curve's dy1.
        if (_stack.Count % 4 == 1) { leading = _stack[0]; k = 1; }
        for (; k + 3 < _stack.Count; k += 4)
        {
            Curve(_stack[k], leading, _stack[k + 1], _stack[k + 2], _stack[k + 3], 0);
            leading = 0;
        }
        _stack.Clear();
    }

    private void Hv(bool horizontalFirst)
    {
        bool h = horizontalFirst;
        int k = 0;
        while (_stack.Count - k >= 4)
        {
            // Only the final group may carry a fifth operand, which fills its otherwise zero end
            // delta.
            bool last = _stack.Count - k == 5;
            double dx1, dy1, dx2, dy2, dx3, dy3;
            // When h is true the start delta is vertical (dx1 is 0) and the curve ends
            // horizontally; groups then alternate.
            if (h) { dx1 = 0; dy1 = _stack[k]; dx2 = _stack[k + 1]; dy2 = _stack[k + 2]; dx3 = _stack[k + 3]; dy3 = last ? _stack[k + 4] : 0; }
            else { dx1 = _stack[k]; dy1 = 0; dx2 = _stack[k + 1]; dy2 = _stack[k + 2]; dx3 = last ? _stack[k + 4] : 0; dy3 = _stack[k + 3]; }
            Curve(dx1, dy1, dx2, dy2, dx3, dy3);
            k += 4; h = !h;
        }
        _stack.Clear();
    }

    /// <summary>
    /// Closes the previous contour first, so each contour gets one Close.
    /// </summary>
    private void Move(double x, double y) { Close(); _x = x; _y = y; _open = true; _commands.Add(new Cff2PathCommand(Cff2PathKind.Move, [(x, y)])); }
    private void Line(double x, double y) { _x = x; _y = y; _commands.Add(new Cff2PathCommand(Cff2PathKind.Line, [(x, y)])); }
    private void Curve(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
    {
        // Each control point is relative to the one before, and the end point becomes the new
        // current point.
        var p1 = (_x + dx1, _y + dy1);
        var p2 = (p1.Item1 + dx2, p1.Item2 + dy2);
        var p3 = (p2.Item1 + dx3, p2.Item2 + dy3);
        _x = p3.Item1; _y = p3.Item2;
        _commands.Add(new Cff2PathCommand(Cff2PathKind.Curve, [p1, p2, p3]));
    }
    private void Close() { if (_open) { _commands.Add(new Cff2PathCommand(Cff2PathKind.Close, [])); _open = false; } }

    private double Arg(int idx) => idx < _stack.Count ? _stack[idx] : 0;

    // Number of bytes occupied by a Type2 number starting with the given byte.
    private static int NumberSize(byte b0) => b0 == 28 ? 3 : b0 < 247 ? 1 : b0 < 255 ? 2 : 5;

    // Type2 number encoding (same table as CFF).
    private int ReadNumber(ReadOnlySpan<byte> s, int i)
    {
        byte b0 = s[i];
        // Byte 28 introduces a signed 16-bit integer.
        if (b0 == 28) { _stack.Add((short)((s[i + 1] << 8) | s[i + 2])); return i + 3; }
        // Bytes 32–246 map to -107..107, with 139 giving 0.
        if (b0 < 247) { _stack.Add(b0 - 139); return i + 1; }
        // 247–250 give 108..1131; 247 then 0 gives 108.
        if (b0 < 251) { _stack.Add((b0 - 247) * 256 + s[i + 1] + 108); return i + 2; }
        // 251–254 give -108..-1131.
        if (b0 < 255) { _stack.Add(-(b0 - 251) * 256 - s[i + 1] - 108); return i + 2; }
        int v = (s[i + 1] << 24) | (s[i + 2] << 16) | (s[i + 3] << 8) | s[i + 4];
        // Byte 255 introduces a 16.16 fixed-point value.
        _stack.Add(v / 65536.0);
        return i + 5;
    }
}
