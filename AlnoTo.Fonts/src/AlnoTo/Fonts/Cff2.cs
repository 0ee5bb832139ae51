/*
 * Converts one glyph's CFF2 charstring into a list of move, line, curve and close commands. Run
 * picks the glyph's local subroutines through FdSelect, executes its charstring bytes and closes
 * the last contour. Execute pushes decoded numbers onto a shared operand stack and dispatches each
 * operator byte. Drawing operators consume that stack relative to the current point, blend folds
 * weighted deltas back into it, and subroutine calls re-enter Execute one level deeper. No field
 * is ever reset, so a second Run on the same instance appends to the commands of the first.
 */
namespace AlnoTo.Fonts;



using System;
using System.Collections.Generic;

/// <summary>
/// Interpreter fuer CFF2-Charstrings mit Blend-Operator.
/// Operatorenorientiert: unbekannte Operatoren loeschen den Stack,
/// Subr-Aufrufe sind in der Tiefe beschraenkt.
/// Das Blend-Ergebnis ersetzt die Blend-Operanden auf dem Stack; das ist das
/// Herz des CFF2-Variationsmodells.
/// </summary>
internal sealed class Cff2CharstringInterpreter
{
    private readonly byte[] _cff;
    private readonly Cff2Tables _tables;
    /// <summary>
    /// One scalar array per vsindex, with one scalar per variation region, in the order that blend
    /// reads its deltas.
    /// </summary>
    private readonly IReadOnlyList<double[]> _scalarsByVsindex;

    private double _x, _y;
    private readonly List<double> _stack = new();
    private readonly List<Cff2PathCommand> _commands = new();
    private readonly List<(double x, double y)> _contour = new();
    /// <summary>
    /// Stems are only counted, because hintmask and cntrmask need the count to know how many mask
    /// bytes to skip.
    /// </summary>
    private int _stems;
    private int _vsindex;
    /// <summary>
    /// With an empty scalar set, blend needs no deltas and just keeps the base operands.
    /// </summary>
    private double[] _scalars;
    private bool _open;
    /// <summary>
    /// Set by endchar so that every nested Execute stops, not only the current one.
    /// </summary>
    private bool _done;
    private IReadOnlyList<(int offset, int length)> _localSubrs = Array.Empty<(int, int)>();

    public Cff2CharstringInterpreter(byte[] cff, Cff2Tables tables,
                                     IReadOnlyList<double[]> scalarsByVsindex)
    {
        _cff = cff;
        _tables = tables;
        _scalarsByVsindex = scalarsByVsindex;
        _scalars = scalarsByVsindex.Count > 0 ? scalarsByVsindex[0] : Array.Empty<double>();
    }

    public Cff2GlyphOutline Run(int glyphId)
    {
        // Glyph ids past FdSelect use font dict 0; an unknown dict gets no local subroutines.
        int fd = glyphId < _tables.FdSelect.Length ? _tables.FdSelect[glyphId] : 0;
        _localSubrs = fd < _tables.LocalSubrsByFd.Count ? _tables.LocalSubrsByFd[fd] : Array.Empty<(int, int)>();
        var (soff, slen) = _tables.CharStrings[glyphId];
        Execute(soff, slen, 0);
        CloseContour();
        return new Cff2GlyphOutline(_commands);
    }

    private void Execute(int start, int length, int depth)
    {
        // The depth cap stops runaway subroutine recursion; callers see a truncated outline rather
        // than an error.
        if (depth > 64 || _done) return;
        // Written as start > Length - length so that start + length cannot overflow.
        if (start < 0 || length < 0 || start > _cff.Length - length) return;
        ReadOnlySpan<byte> d = _cff;
        int i = start;
        int end = start + length;
        while (i < end && !_done)
        {
            byte b0 = d[i];
            // Bytes 32 to 255 and 28 start operands; every other byte is an operator.
            if (b0 >= 32 || b0 == 28) { i = ReadNumber(d, i); continue; }
            i++;
            switch (b0)
            {
                // Each stem takes a pair of values, so integer division drops an odd leftover: 5
                // values count as 2 stems.
                case 1: case 3: case 18: case 23: _stems += _stack.Count / 2; _stack.Clear(); break;
                // Any operands left here are implicit vertical stems; then one mask bit per stem
                // is skipped, rounded up to whole bytes, so 10 stems skip 2 bytes.
                case 19: case 20: _stems += _stack.Count / 2; _stack.Clear(); i += (_stems + 7) / 8; break;
                // Arg returns 0 for a missing operand, so a short rmoveto still moves.
                case 21: NewContour(_x + Arg(0), _y + Arg(1)); _stack.Clear(); break;
                case 22: NewContour(_x + Arg(0), _y); _stack.Clear(); break;
                case 4: NewContour(_x, _y + Arg(0)); _stack.Clear(); break;
                case 5:
                    // Values are taken in pairs, and a trailing odd value is ignored.
                    for (int k = 0; k + 1 < _stack.Count; k += 2) LineTo(_x + _stack[k], _y + _stack[k + 1]);
                    _stack.Clear(); break;
                case 6: AlternatingLines(true); break;
                case 7: AlternatingLines(false); break;
                case 8:
                    for (int k = 0; k + 5 < _stack.Count; k += 6)
                        Curve(_stack[k], _stack[k + 1], _stack[k + 2], _stack[k + 3], _stack[k + 4], _stack[k + 5]);
                    _stack.Clear(); break;
                case 24:
                    { int k = 0;
                      // rcurveline draws curves while more than two values remain after them, then
                      // a line. With 8 values: one curve from 0 to 5, then a line from 6 and 7.
                      for (; k + 5 < _stack.Count - 2; k += 6)
                          Curve(_stack[k], _stack[k + 1], _stack[k + 2], _stack[k + 3], _stack[k + 4], _stack[k + 5]);
                      LineTo(_x + _stack[k], _y + _stack[k + 1]); _stack.Clear(); break; }
                case 25:
                    { int k = 0;
                      // rlinecurve draws lines until six values remain for the final curve. With
                      // 10 values, lines use 0 to 3 and the curve uses 4 to 9.
                      for (; k + 1 < _stack.Count - 6; k += 2) LineTo(_x + _stack[k], _y + _stack[k + 1]);
                      Curve(_stack[k], _stack[k + 1], _stack[k + 2], _stack[k + 3], _stack[k + 4], _stack[k + 5]);
                      _stack.Clear(); break; }
                case 26: VvCurve(); break;
                case 27: HhCurve(); break;
                case 30: AlternatingCurves(true); break;
                case 31: AlternatingCurves(false); break;
                case 10: CallSubr(_localSubrs, depth); break;
                case 29: CallSubr(_tables.GlobalSubrs, depth); break;
                // return ends only the current subroutine; endchar on the next case ends the whole
                // glyph.
                case 11: return;
                case 14: _done = true; return;
                case 15: // vsindex
                    if (_stack.Count > 0)
                    {
                        // The top value selects the scalar set. An out-of-range index yields no
                        // scalars, so later blends keep the default design.
                        _vsindex = (int)_stack[^1];
                        _scalars = _vsindex >= 0 && _vsindex < _scalarsByVsindex.Count
                            ? _scalarsByVsindex[_vsindex]
                            : Array.Empty<double>();
                    }
                    _stack.Clear(); break;
                case 16: Blend(); break;
                case 12:
                    // A two-byte escape operator: the second byte is consumed here and passed on.
                    if (i < end) { Escape(d[i]); i++; }
                    break;
                default:
                    _stack.Clear(); break;
            }
        }
    }

    private void Escape(int op)
    {
        switch (op)
        {
            case 34: // hflex
                if (_stack.Count >= 7)
                {
                    // hflex draws two curves; the second one's -dy2 brings the end back to the
                    // starting height.
                    Curve(_stack[0], 0, _stack[1], _stack[2], _stack[3], 0);
                    Curve(_stack[4], 0, _stack[5], -_stack[2], _stack[6], 0);
                }
                _stack.Clear(); break;
            case 36: // hflex1
                if (_stack.Count >= 9)
                {
                    Curve(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], 0);
                    // The final dy cancels dy1 + dy2 + dy5, so hflex1 ends at its starting height.
                    Curve(_stack[5], 0, _stack[6], _stack[7], _stack[8], -(_stack[1] + _stack[3] + _stack[7]));
                }
                _stack.Clear(); break;
            case 35: // flex
                if (_stack.Count >= 12)
                {
                    Curve(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]);
                    Curve(_stack[6], _stack[7], _stack[8], _stack[9], _stack[10], _stack[11]);
                }
                _stack.Clear(); break;
            case 37: // flex1
                if (_stack.Count >= 11)
                {
                    // The summed deltas decide whether the last operand is dx or dy; the other
                    // coordinate returns to the start. For example, sx = 100 and sy = 5 make it
                    // dx6, with dy6 = -5.
                    double sx = _stack[0] + _stack[2] + _stack[4] + _stack[6] + _stack[8];
                    double sy = _stack[1] + _stack[3] + _stack[5] + _stack[7] + _stack[9];
                    Curve(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]);
                    if (Math.Abs(sx) > Math.Abs(sy))
                        Curve(_stack[6], _stack[7], _stack[8], _stack[9], _stack[10], -sy);
                    else
                        Curve(_stack[6], _stack[7], _stack[8], _stack[9], -sx, _stack[10]);
                }
                _stack.Clear(); break;
            default:
                _stack.Clear(); break;
        }
    }

    private void CallSubr(IReadOnlyList<(int offset, int length)> subrs, int depth)
    {
        if (_stack.Count == 0) return;
        // The operand is biased by the subroutine count. With 10 subroutines the bias is 107, so
        // operand -107 selects index 0.
        int idx = (int)_stack[_stack.Count - 1] + Bias(subrs.Count);
        _stack.RemoveAt(_stack.Count - 1);
        // The operand has already been popped, so an invalid index is just skipped.
        if (idx < 0 || idx >= subrs.Count) return;
        var (off, len) = subrs[idx];
        Execute(off, len, depth + 1);
    }

    // Leitet das Subr-Bias nach Groesse des Subr-Index ab (107 / 1131 / 32768).
    private static int Bias(int count) => count < 1240 ? 107 : (count < 33900 ? 1131 : 32768);

    /// <summary>
    /// blend: der oberste Wert nennt die Anzahl N der Ergebnisse; darunter
    /// liegen N Basisoperanden, gefolgt von je k Deltas pro Operand. Ergebnis:
    /// value_i + sum( delta * scalar ) je Operand.
    /// k ist die Anzahl der Scalars des aktiven vsindex.
    /// </summary>
    private void Blend()
    {
        if (_stack.Count == 0) return;
        // Example with N = 2 and 3 regions: needed = 2 + 6 = 8, and the stack holds a, b, then
        // three deltas for a, then three for b.
        int countIdx = (int)_stack[_stack.Count - 1];
        _stack.RemoveAt(_stack.Count - 1);
        int numRegions = _scalars.Length;
        int needed = countIdx + countIdx * numRegions;
        // On failure the count has already been popped and the other operands stay as they were.
        if (countIdx <= 0 || needed > _stack.Count) return;

        int baseIdx = _stack.Count - needed;
        var result = new double[countIdx];
        for (int o = 0; o < countIdx; o++)
        {
            double value = _stack[baseIdx + o];
            for (int r = 0; r < numRegions; r++)
                value += _stack[baseIdx + countIdx + o * numRegions + r] * _scalars[r];
            result[o] = value;
        }
        // The N results replace all the blend operands at the top, so the operator that follows
        // sees ordinary values.
        _stack.RemoveRange(baseIdx, needed);
        _stack.AddRange(result);
    }

    private void AlternatingLines(bool horizontalFirst)
    {
        bool horizontal = horizontalFirst;
        for (int i = 0; i < _stack.Count; i++)
        {
            if (horizontal) LineTo(_x + _stack[i], _y); else LineTo(_x, _y + _stack[i]);
            horizontal = !horizontal;
        }
        _stack.Clear();
    }

    private void VvCurve()
    {
        int i = 0;
        double dx1 = 0;
        // A count of the form 4n+1 means a leading dx1 that applies only to the first curve.
        if (_stack.Count % 4 == 1) { dx1 = _stack[0]; i = 1; }
        for (; i + 3 < _stack.Count; i += 4)
        {
            Curve(dx1, _stack[i], _stack[i + 1], _stack[i + 2], 0, _stack[i + 3]);
            dx1 = 0;
        }
        _stack.Clear();
    }

    private void HhCurve()
    {
        int i = 0;
        double dy1 = 0;
        // As with vvcurveto, an extra leading value is dy1, but only for the first curve.
        if (_stack.Count % 4 == 1) { dy1 = _stack[0]; i = 1; }
        for (; i + 3 < _stack.Count; i += 4)
        {
            Curve(_stack[i], dy1, _stack[i + 1], _stack[i + 2], _stack[i + 3], 0);
            dy1 = 0;
        }
        _stack.Clear();
    }

    private void AlternatingCurves(bool startVertical)
    {
        bool vertical = startVertical;
        int i = 0;
        while (_stack.Count - i >= 4)
        {
            // Only when exactly five values remain does the curve take a fifth value for its
            // otherwise zero end delta.
            bool last = _stack.Count - i == 5;
            double dx1, dy1, dx2, dy2, dx3, dy3;
            if (vertical)
            {
                // A vertical start has dx1 = 0 and ends horizontal, then the direction flips for
                // the next curve.
                dx1 = 0; dy1 = _stack[i]; dx2 = _stack[i + 1]; dy2 = _stack[i + 2]; dx3 = _stack[i + 3];
                dy3 = last ? _stack[i + 4] : 0;
            }
            else
            {
                dx1 = _stack[i]; dy1 = 0; dx2 = _stack[i + 1]; dy2 = _stack[i + 2]; dy3 = _stack[i + 3];
                dx3 = last ? _stack[i + 4] : 0;
            }
            Curve(dx1, dy1, dx2, dy2, dx3, dy3);
            i += 4;
            vertical = !vertical;
        }
        _stack.Clear();
    }

    private void NewContour(double x, double y)
    {
        // Closing first makes each Move start a new subpath, with any previous subpath closed.
        CloseContour();
        _x = x; _y = y;
        _open = true;
        _commands.Add(new Cff2PathCommand(Cff2PathKind.Move, new[] { (x, y) }));
    }

    private void LineTo(double x, double y)
    {
        _x = x; _y = y;
        _commands.Add(new Cff2PathCommand(Cff2PathKind.Line, new[] { (x, y) }));
    }

    private void Curve(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
    {
        // Deltas chain: from (10, 0), the deltas 5,0,5,5,0,5 give p1 (15, 0), p2 (20, 5) and p3
        // (20, 10).
        var p1 = (_x + dx1, _y + dy1);
        var p2 = (p1.Item1 + dx2, p1.Item2 + dy2);
        var p3 = (p2.Item1 + dx3, p2.Item2 + dy3);
        _x = p3.Item1; _y = p3.Item2;
        _commands.Add(new Cff2PathCommand(Cff2PathKind.Curve, new[] { p1, p2, p3 }));
    }

    private void CloseContour()
    {
        if (_open) _commands.Add(new Cff2PathCommand(Cff2PathKind.Close, Array.Empty<(double, double)>()));
        _open = false;
    }

    private double Arg(int index) => index < _stack.Count ? _stack[index] : 0;

    private int ReadNumber(ReadOnlySpan<byte> d, int i)
    {
        byte b0 = d[i];
        // Operand sizes: 28 takes 3 bytes, 32 to 246 take 1, 247 to 254 take 2, and 255 takes 5.
        int size = b0 == 28 ? 3 : b0 < 247 ? 1 : b0 < 255 ? 2 : 5;
        // A truncated number jumps to the end of the data, which ends the loop in Execute.
        if (i + size > d.Length) return d.Length;
        if (b0 == 28) { _stack.Add((short)((d[i + 1] << 8) | d[i + 2])); return i + 3; }
        // For example, byte 139 encodes 0, 247 followed by 0 encodes 108, and 251 followed by 0
        // encodes -108.
        if (b0 < 247) { _stack.Add(b0 - 139); return i + 1; }
        if (b0 < 251) { _stack.Add((b0 - 247) * 256 + d[i + 1] + 108); return i + 2; }
        if (b0 < 255) { _stack.Add(-(b0 - 251) * 256 - d[i + 1] - 108); return i + 2; }
        int v = (d[i + 1] << 24) | (d[i + 2] << 16) | (d[i + 3] << 8) | d[i + 4];
        // Byte 255 is followed by a signed 16.16 fixed-point value.
        _stack.Add(v / 65536.0);
        return i + 5;
    }
}
/// <summary>
/// Move and Line carry one point, Curve carries three (two controls and the end), and Close carries
/// none.
/// </summary>
public readonly record struct Cff2PathCommand(Cff2PathKind Kind, IReadOnlyList<(double x, double y)> Points);
public sealed record Cff2GlyphOutline(IReadOnlyList<Cff2PathCommand> Commands);
public sealed record Cff2InstanceResult(IReadOnlyList<Cff2GlyphOutline> Glyphs);
