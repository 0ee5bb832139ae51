/*
 * Runs the three TrueType bytecode programs of a glyph, in the order fpgm, prep and glyph program,
 * against one shared Executor, so function definitions, storage, CVT entries, the stack, the round
 * state and the zone pointers carry over from one program to the next. Hint checks the inputs,
 * copies the points into zone 1 and stops at the first program that fails, returning the
 * coordinates reached so far through Finish. Run interprets the bytes one opcode at a time over a
 * stack of longs. Geometric instructions project points onto one unit projection vector, move them
 * along that same vector and set touched flags, which IUP later uses to interpolate the untouched
 * points of each contour.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>Ergebnis einer Hinting-Ausführung.</summary>
/// <param name="Ok">
/// True, wenn fpgm, prep und das Glyph-Programm bis zum Ende liefen. False bei einem nicht unterstützten Opcode,
/// einem Laufzeitfehler oder dem Instruktions-Deckel — dann enthalten die Koordinaten den bis dahin
/// erreichten Stand.
/// </param>
/// <param name="StoppedAt">Bei False: kurze Ursache mit Anweisungs-Index.</param>
public sealed record TrueTypeHintResult(double[] X, double[] Y, bool Ok, string? StoppedAt);

/// <summary>
/// TrueType-Hinting: führt fpgm, prep und das Hinting-Programm eines Glyphs auf die Kurvenpunkte aus.
/// Die Eingabe sind die skalierten, noch UNGERUNDETEN Punkte in ppem-px.
/// </summary>
public static class TrueTypeHinting
{
    /// <summary>
    /// Führt die Programme aus. <paramref name="cvt"/> ist die globale Control-Value-Tabelle;
    /// <paramref name="ppem"/> ist die Pixelgröße je em, die MPPEM und die DELTA-Anweisungen verwenden.
    /// </summary>
    public static TrueTypeHintResult Hint(byte[] fpgm, byte[] prep,
        byte[] glyphProgram, IReadOnlyList<double> x, IReadOnlyList<double> y,
        IReadOnlyList<int> contourEnds, IReadOnlyList<double>? cvt = null, int ppem = 0)
    {
        // Only these four arguments are required. fpgm and prep may be null or empty and are then
        // skipped by the property patterns below, and a null cvt becomes an empty table.
        ArgumentNullException.ThrowIfNull(glyphProgram);
        ArgumentNullException.ThrowIfNull(x);
        ArgumentNullException.ThrowIfNull(y);
        ArgumentNullException.ThrowIfNull(contourEnds);
        if (x.Count != y.Count)
            throw new ArgumentException("x und y muessen gleich viele Punkte haben.");

        // A single executor serves all three programs, so functions defined in fpgm can be called
        // from prep and the glyph program, and the instruction cap counts the opcodes of all three
        // together.
        Executor executor = new(x, y, contourEnds, cvt, ppem);
        if (fpgm is { Length: > 0 })
        {
            // A failing font program ends the whole hinting at once; prep and the glyph program do
            // not run, and the prefix names the stage in StoppedAt.
            RunResult fontResult = executor.Run(fpgm);
            if (!fontResult.Ok)
                return executor.Finish(false, "fpgm: " + fontResult.StoppedAt);
        }
        if (prep is { Length: > 0 })
        {
            RunResult prepResult = executor.Run(prep);
            if (!prepResult.Ok)
                return executor.Finish(false, "prep: " + prepResult.StoppedAt);
        }
        // The glyph program runs whether it is empty or not; an empty array passes straight
        // through Run with Ok true.
        RunResult glyphResult = executor.Run(glyphProgram);
        // StoppedAt stays null on success, so callers can test either Ok or StoppedAt.
        return executor.Finish(glyphResult.Ok, glyphResult.Ok ? null : "glyph: " + glyphResult.StoppedAt);
    }

    /// <summary>
    /// Internal outcome of one Run call, including nested calls for CALL and LOOPCALL bodies; Hint
    /// turns it into the public result.
    /// </summary>
    private sealed record RunResult(bool Ok, string? StoppedAt);

    /// <summary>Eine Punktzone. Zone 0 (twilight) wächst bei Bedarf.</summary>
    private sealed class PointZone
    {
        /// <summary>
        /// Orig arrays hold the unhinted positions read by MD[1], GC[1], MDRP, MIRP and IUP; Cur
        /// arrays hold the moved positions. Both use the same index space.
        /// </summary>
        public double[] OrigX;
        public double[] OrigY;
        public double[] CurX;
        public double[] CurY;
        public bool[] TouchedX;
        public bool[] TouchedY;

        /// <summary>
        /// The current arrays are clones, so moving a point never changes its original position.
        /// All touched flags start false.
        /// </summary>
        public PointZone(double[] origX, double[] origY)
        {
            OrigX = origX;
            OrigY = origY;
            CurX = (double[])origX.Clone();
            CurY = (double[])origY.Clone();
            TouchedX = new bool[origX.Length];
            TouchedY = new bool[origY.Length];
        }

        /// <summary>
        /// Grows all six arrays to exactly index + 1; new slots are zero and untouched. Smaller
        /// indices change nothing, and the arrays never shrink.
        /// </summary>
        public void EnsureSize(int index)
        {
            if (index < OrigX.Length) return;
            int newSize = index + 1;
            Array.Resize(ref OrigX, newSize);
            Array.Resize(ref OrigY, newSize);
            Array.Resize(ref CurX, newSize);
            Array.Resize(ref CurY, newSize);
            Array.Resize(ref TouchedX, newSize);
            Array.Resize(ref TouchedY, newSize);
        }
    }

    private sealed class Executor
    {
        // B1: harter Anweisungs-Deckel (vermeidet Haenger bei fehlerhafter Schleife)
        private const int MaxOps = 200_000;
        /// <summary>
        /// Limits how deeply CALL and LOOPCALL may nest, since each call recurses into Run.
        /// </summary>
        private const int MaxCallDepth = 16;
        // Twilight-Punkte (maxp.maxTwilightPoints) und dynamisch angelegte CVT-Eintraege liegen im 16-Bit-Bereich.
        private const int MaxGrowIndex = ushort.MaxValue;

        /// <summary>
        /// The twilight zone starts with no points and only grows through ValidPoint.
        /// </summary>
        private readonly PointZone _zone0 = new([], []); // Twilight
        /// <summary>
        /// Zone 1 holds the glyph's points with a fixed size; its current arrays become the
        /// returned coordinates.
        /// </summary>
        private readonly PointZone _zone1;
        /// <summary>
        /// Inclusive last point index of each contour; each contour starts one past the previous
        /// end, the first at 0.
        /// </summary>
        private readonly IReadOnlyList<int> _contourEnds;
        /// <summary>
        /// Function bodies by FDEF number. A later FDEF with the same number replaces the earlier
        /// body.
        /// </summary>
        private readonly Dictionary<int, byte[]> _functions = [];
        /// <summary>
        /// Sparse storage area; addresses never written read back as 0 in RS.
        /// </summary>
        private readonly Dictionary<int, long> _storage = [];
        /// <summary>
        /// Stack values are used directly as pixel units: GC, MD and RCVT push rounded pixels, and
        /// SCFS, SHPIX, SMD and WCVTP use popped values unscaled.
        /// </summary>
        private readonly List<long> _stack = new(64);
        /// <summary>
        /// Not readonly because EnsureCvt replaces the array when WCVTP or DELTAC write past its
        /// end.
        /// </summary>
        private double[] _cvt;
        private readonly int _ppem;

        // B2: Projektionsvektor
        private double _pvx = 1, _pvy;

        // B4: Zeiger/Schleifen/Runden/Abstände/Deltas
        private int _zp0 = 1, _zp1 = 1, _zp2 = 1, _loop = 1;
        // B5: positionsgetreues Round-State (Period/Phase damit Schwellenwert/Versatz ueberleben)
        private int _roundMode;
        /// <summary>
        /// The defaults equal the state after RTG: whole-pixel period, no phase, threshold one
        /// half.
        /// </summary>
        private double _roundPeriod = 1, _roundPhase, _roundThreshold = 0.5;
        /// <summary>
        /// Minimum distance of 1 px and a cut-in of 17/16 px, both in the same pixel units as the
        /// coordinates.
        /// </summary>
        private double _minDistance = 1, _cutIn = 17 / 16.0;
        /// <summary>
        /// Delta base 9 and shift 3 give DELTA steps of 1/8 px starting at 9 ppem for DELTAP1 and
        /// DELTAC1. All reference points start at point 0.
        /// </summary>
        private int _deltaBase = 9, _deltaShift = 3, _rp0, _rp1, _rp2;
        /// <summary>
        /// _ops is never reset, so the cap covers nested calls and all three programs together;
        /// _callDepth goes up and down around each call.
        /// </summary>
        private int _ops, _callDepth;

        /// <summary>
        /// The point lists and the CVT are copied into arrays, so writes during hinting never reach
        /// the caller's lists.
        /// </summary>
        public Executor(IReadOnlyList<double> x, IReadOnlyList<double> y,
            IReadOnlyList<int> contourEnds, IReadOnlyList<double>? cvt, int ppem)
        {
            _zone1 = new PointZone(x.ToArray(), y.ToArray());
            _contourEnds = contourEnds;
            _cvt = cvt?.ToArray() ?? [];
            _ppem = ppem;
        }

        /// <summary>
        /// Returns zone 1's own current arrays, not copies, as the result coordinates.
        /// </summary>
        public TrueTypeHintResult Finish(bool ok, string? stoppedAt) =>
            new(_zone1.CurX, _zone1.CurY, ok, stoppedAt);

        /// <summary>
        /// Interprets code from offset 0 and returns Ok at the end of the bytes or at ENDF.
        /// Function bodies run through the same method with their own ip but the shared stack and
        /// graphics state, and any failure is returned unchanged to the caller.
        /// </summary>
        public RunResult Run(byte[] code)
        {
            int ip = 0;
            while (ip < code.Length)
            {
                // Counted before decoding, so every opcode, including no-ops and those inside
                // functions, uses up the cap.
                if (++_ops > MaxOps) return new RunResult(false, "Anweisungs-Deckel erreicht");
                // ip already points past the opcode here, so the push cases read their inline
                // bytes starting at ip.
                byte opcode = code[ip++];
                switch (opcode)
                {
                    case 0x00: _pvx = 0; _pvy = 1; break; // SVTCA[0]: Y-Achse
                    case 0x01: _pvx = 1; _pvy = 0; break; // SVTCA[1]: X-Achse
                    case 0x02: _pvx = 0; _pvy = 1; break; // SPVTCA[0]
                    case 0x03: _pvx = 1; _pvy = 0; break; // SPVTCA[1]
                    case 0x04: _pvx = 0; _pvy = 1; break; // SFVTCA[0]: setzt mangels Freiheitsvektor den Projektionsvektor
                    case 0x05: _pvx = 1; _pvy = 0; break; // SFVTCA[1]
                    // p1 is popped first and read from zp2, p2 from zp1; the vector runs from p2
                    // to p1. For points (0,0) and (3,4) the line gives (0.6,0.8), and the
                    // perpendicular form turns (3,4) into (-4,3), giving (-0.8,0.6). If either
                    // point is invalid, the vector stays as it was.
                    case 0x06: case 0x07: case 0x08: case 0x09: // SPVTL/SFVTL: Vektor entlang der Linie zweier Punkte
                    {
                        int p1 = (int)Pop();
                        int p2 = (int)Pop();
                        if (ValidPoint(_zp2, p1) && ValidPoint(_zp1, p2))
                        {
                            PointZone z1 = Z(_zp1);
                            PointZone z2 = Z(_zp2);
                            double dx = z2.CurX[p1] - z1.CurX[p2];
                            double dy = z2.CurY[p1] - z1.CurY[p2];
                            if (opcode == 0x07 || opcode == 0x09) (dx, dy) = (-dy, dx); // senkrecht zur Linie
                            SetVector(dx, dy);
                        }
                        break;
                    }
                    case 0x0A: case 0x0B: // SPVFS / SFVFS
                    {
                        // y is on top of the stack and x beneath it. The raw integers are
                        // normalized by SetVector, so (0,5) becomes (0,1), and (0,0) leaves the
                        // vector unchanged.
                        double vy = Pop();
                        double vx = Pop();
                        SetVector(vx, vy);
                        break;
                    }
                    case 0x0F: Isect(); break; // ISECT: Schnittpunkt zweier Geraden im Rasterraum
                    // The reference points are stored without checks; each instruction that uses
                    // them validates them first.
                    case 0x10: _rp0 = (int)Pop(); break;
                    case 0x11: _rp1 = (int)Pop(); break;
                    case 0x12: _rp2 = (int)Pop(); break;
                    case 0x13: // SZP0: Zone ist PER OPERAND gewaehlt (0 = twilight, 1 = normale Zone)
                    case 0x14: // SZP1
                    case 0x15: // SZP2
                    {
                        // An operand other than 0 or 1 ends the whole run with failure instead of
                        // being ignored.
                        int zone = (int)Pop();
                        if (zone != 0 && zone != 1)
                            return new RunResult(false, $"SZP: ungueltige Zone {zone} (nur 0 oder 1, 0x{opcode:X2})");
                        if (opcode == 0x13) _zp0 = zone;
                        else if (opcode == 0x14) _zp1 = zone;
                        else _zp2 = zone;
                        break;
                    }
                    case 0x16: // SZPS
                    {
                        int z = (int)Pop();
                        if (z != 0 && z != 1)
                            return new RunResult(false, $"SZPS: ungueltige Zone {z} (nur 0 oder 1)");
                        _zp0 = _zp1 = _zp2 = z;
                        break;
                    }
                    // Values below 1 become 1. Only SHP, SHPIX and ALIGNRP read the loop count,
                    // and each resets it to 1.
                    case 0x17: _loop = Math.Max(1, (int)Pop()); break; // SLOOP
                    // With period 1, phase 0 and threshold 0.5, RoundValue rounds 2.3 to 2 and 2.5
                    // to 3.
                    case 0x18: _roundMode = 0; _roundPeriod = 1; _roundPhase = 0; _roundThreshold = 0.5; break; // RTG: Rasterrunden
                    // Phase 0.5 yields floor(a) + 0.5, so 2.3 becomes 2.5 and 0.2 becomes 0.5.
                    case 0x19: _roundMode = 0; _roundPeriod = 1; _roundPhase = 0.5; _roundThreshold = 0.5; break; // RTHG: Rasterhalbe
                    // Period 0.5 with threshold 0.25 gives floor((a + 0.25) / 0.5) * 0.5: 2.3
                    // becomes 2.5 and 2.2 becomes 2.0.
                    case 0x3D: _roundMode = 0; _roundPeriod = 0.5; _roundPhase = 0; _roundThreshold = 0.25; break; // RTDG: Doppelraster
                    // These three modes change only the mode number; the period, phase and
                    // threshold stay and apply again once a later RTG, RTHG, RTDG, SROUND or
                    // S45ROUND sets mode 0.
                    case 0x7D: _roundMode = 1; break;   // RDTG: abwaerts auf Raster
                    case 0x7C: _roundMode = 2; break;   // RUTG: aufwaerts auf Raster
                    case 0x7A: _roundMode = 3; break;   // ROFF: kein Runden
                    // Only the low byte of the operand is used as the selector; S45ROUND uses
                    // sqrt(2)/2 as the base period.
                    case 0x76: SetSuperRound((byte)Pop(), 1); break; // SROUND
                    case 0x77: SetSuperRound((byte)Pop(), Math.Sqrt(2) / 2); break; // S45ROUND
                    // The popped integer is taken as whole pixels, so SMD 1 keeps the default.
                    case 0x1A: _minDistance = Pop(); break; // SMD: minimaler Abstand
                    // ELSE is only executed when the true branch ran; a false IF is skipped to
                    // just past ELSE, so execution never reaches this case from that side.
                    case 0x1B: // ELSE im wahren Zweig: alles bis EIF ueberspringen
                        if (!SkipToElseOrEif(code, ref ip, false))
                            return new RunResult(false, "ELSE: kein passendes EIF gefunden");
                        break;
                    case 0x1C: // JMPR
                    {
                        // ip is already one past the JMPR opcode, so the offset counts from the
                        // opcode: JMPR at offset 10 with operand 5 continues at 15. A jump past
                        // the end simply ends the run through the loop condition.
                        int offset = (int)Pop();
                        ip += offset - 1;
                        if (ip < 0) return new RunResult(false, "JMPR: Sprung vor Programmanfang");
                        break;
                    }
                    // The cut-in is a pixel distance compared against the difference between the
                    // CVT distance and the original distance in MIRP.
                    case 0x1D: _cutIn = Pop(); break; // SCVTCI: Control-Value-Cut-In
                    case 0x20: // DUP
                        // Unlike Pop, which yields 0 on an empty stack, DUP ends the run with
                        // failure.
                        if (_stack.Count == 0) return new RunResult(false, "DUP: leerer Stack");
                        _stack.Add(_stack[^1]);
                        break;
                    case 0x21: Pop(); break; // POP
                    case 0x22: _stack.Clear(); break; // CLEAR
                    case 0x23: // SWAP
                        if (_stack.Count < 2) return new RunResult(false, "SWAP: zu wenige Werte");
                        (_stack[^1], _stack[^2]) = (_stack[^2], _stack[^1]);
                        break;
                    // Pushes the depth as it was before this push.
                    case 0x24: _stack.Add(_stack.Count); break; // DEPTH
                    case 0x25: // CINDEX
                    {
                        // Index 1 is the top after the index is popped: on [a, b, c] an index of 2
                        // pushes b.
                        int idx = (int)Pop();
                        if (idx < 1 || idx > _stack.Count) return new RunResult(false, "CINDEX: Index ausserhalb");
                        _stack.Add(_stack[^idx]);
                        break;
                    }
                    case 0x26: // MINDEX
                    {
                        // Moves rather than copies the element: [a, b, c] with index 3 becomes [b,
                        // c, a].
                        int idx = (int)Pop();
                        if (idx < 1 || idx > _stack.Count) return new RunResult(false, "MINDEX: Index ausserhalb");
                        long value = _stack[^idx];
                        _stack.RemoveAt(_stack.Count - idx);
                        _stack.Add(value);
                        break;
                    }
                    case 0x29: // UTP: untouch
                    {
                        int p = (int)Pop();
                        // Both axis flags are cleared whatever the projection vector, so IUP
                        // treats the point as untouched on both axes.
                        if (ValidPoint(_zp0, p)) { Z(_zp0).TouchedX[p] = false; Z(_zp0).TouchedY[p] = false; }
                        break;
                    }
                    case 0x2A: // LOOPCALL
                    {
                        // The function number is on top, the count beneath it. A count of zero or
                        // less makes no call, but an undefined function fails even then.
                        int funcId = (int)Pop();
                        int count = (int)Pop();
                        if (!_functions.TryGetValue(funcId, out byte[]? body))
                            return new RunResult(false, $"LOOPCALL: Funktion {funcId} nicht definiert");
                        for (int i = 0; i < count; i++)
                        {
                            // Depth is raised and lowered around each single iteration, so it
                            // returns to its old value even when the call fails.
                            if (++_callDepth > MaxCallDepth)
                            { _callDepth--; return new RunResult(false, "LOOPCALL: Rekursionstiefe ueberschritten"); }
                            RunResult res = Run(body);
                            _callDepth--;
                            if (!res.Ok) return res;
                        }
                        break;
                    }
                    case 0x2B: // CALL
                    {
                        // Same depth rule as LOOPCALL; the body shares the stack and graphics
                        // state with the caller.
                        int funcId = (int)Pop();
                        if (!_functions.TryGetValue(funcId, out byte[]? body))
                            return new RunResult(false, $"CALL: Funktion {funcId} nicht definiert");
                        if (++_callDepth > MaxCallDepth) { _callDepth--; return new RunResult(false, "CALL: Rekursionstiefe ueberschritten"); }
                        var innerRes = Run(body);
                        _callDepth--;
                        if (!innerRes.Ok) return innerRes;
                        break;
                    }
                    case 0x2C: // FDEF: Funktionskoerper ueberspringen, ohne ihn auszufuehren
                    {
                        // Defining a function executes none of its body; only the bytes are stored
                        // under the popped number.
                        int funcId = (int)Pop();
                        int bodyStart = ip;
                        // nest counts FDEFs inside the body, so the scan stops only at the ENDF
                        // that closes this definition.
                        int nest = 1;
                        while (ip < code.Length && nest > 0)
                        {
                            byte b = code[ip];
                            // Push operand bytes are skipped through InstructionInlineLength, so a
                            // data byte equal to the ENDF opcode, as in PUSHB[0] with that value,
                            // does not end the body.
                            if (b == 0x2D) { nest--; if (nest == 0) break; ip++; }
                            else if (b == 0x2C) { nest++; ip++; }
                            else ip += 1 + InstructionInlineLength(code, ip);
                        }
                        // Reaching the end means the closing ENDF was never found; the function is
                        // not stored.
                        if (ip >= code.Length) return new RunResult(false, "FDEF: kein ENDF gefunden");
                        // The slice excludes both FDEF and ENDF and is a new array, so running the
                        // body ends at its last byte rather than at ENDF.
                        _functions[funcId] = code[bodyStart..ip];
                        ip++; // ENDF selbst ueberspringen
                        break;
                    }
                    // Inside a function this returns to CALL or LOOPCALL; at top level it ends the
                    // whole program successfully.
                    case 0x2D: return new RunResult(true, null); // ENDF
                    case 0x2E: MoveDirectAbsolute(false); break; // MDAP[0]
                    case 0x2F: MoveDirectAbsolute(true); break; // MDAP[1]
                    case 0x30: Iup(false); break; // IUP[0]: in Y
                    case 0x31: Iup(true); break; // IUP[1]: in X
                    case 0x32: Shp(true); break; // SHP[0]: verschiebt um die rp2-Verschiebung
                    case 0x33: Shp(false); break; // SHP[1]
                    case 0x34: Shc(true); break; // SHC[0]: ganze Kontur mit rp2 verschieben
                    case 0x35: Shc(false); break; // SHC[1]
                    case 0x36: Shz(true); break; // SHZ[0]
                    case 0x37: Shz(false); break; // SHZ[1]
                    case 0x38: ShPix(); break;       // SHPIX
                    case 0x3C: AlignRp(); break;     // ALIGNRP
                    // MIAP[0] and MIAP[1] pop the CVT index first, then the point.
                    case 0x3E: MoveIndirectAbsolute(false); break;
                    case 0x3F: MoveIndirectAbsolute(true); break;
                    case 0x40: // NPUSHB
                    {
                        // NPUSHB reads a count byte and then that many unsigned bytes, each pushed
                        // as 0 to 255.
                        int count = code[ip++];
                        for (int i = 0; i < count; i++) _stack.Add(code[ip++]);
                        break;
                    }
                    case 0x41: // NPUSHW
                    {
                        int count = code[ip++];
                        // Words are big-endian, and the short cast sign-extends: bytes 0xFF 0xFE
                        // push -2.
                        for (int i = 0; i < count; i++) { _stack.Add((short)((code[ip] << 8) | code[ip + 1])); ip += 2; }
                        break;
                    }
                    case 0x42: // WS
                    {
                        // The value is on top and the address beneath it.
                        long value = Pop();
                        int addr = (int)Pop();
                        _storage[addr] = value;
                        break;
                    }
                    case 0x43: // RS
                    {
                        int addr = (int)Pop();
                        // Unwritten addresses read as 0.
                        _stack.Add(_storage.TryGetValue(addr, out long val) ? val : 0);
                        break;
                    }
                    case 0x44: // WCVTP
                    {
                        // Value on top, index beneath. Negative indices, or indices past both the
                        // table and the growth limit, are dropped without failing the run.
                        long value = Pop();
                        int index = (int)Pop();
                        if (!CvtWritable(index)) break;
                        EnsureCvt(index);
                        _cvt[index] = value;
                        break;
                    }
                    case 0x45: // RCVT
                    {
                        int index = (int)Pop();
                        // Stored values may be fractional after DELTAC, so they are rounded;
                        // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4. An
                        // index outside the table pushes 0.
                        _stack.Add((long)Math.Round(index >= 0 && index < _cvt.Length ? _cvt[index] : 0));
                        break;
                    }
                    case 0x46: // GC[0]: aktuelle Projektion
                    case 0x47: // GC[1]: Originalprojektion
                    {
                        // The point comes from zp2 and is projected onto the current vector, then
                        // rounded; an invalid point pushes 0.
                        int p = (int)Pop();
                        _stack.Add(ValidPoint(_zp2, p)
                            ? (long)Math.Round(opcode == 0x46 ? GetCur(_zp2, p) : GetOrig(_zp2, p))
                            : 0);
                        break;
                    }
                    case 0x48: // SCFS
                    {
                        // Value on top, point beneath; the point moves along the projection vector
                        // until its projection equals the value.
                        double value = Pop();
                        int p = (int)Pop();
                        if (ValidPoint(_zp2, p)) { SetCur(_zp2, p, value); TouchZone(_zp2, p); }
                        break;
                    }
                    case 0x49: // MD[0]: cur
                    case 0x4A: // MD[1]: orig
                    {
                        // p1 is popped first from zp1 and p2 from zp0; the pushed distance is p1
                        // minus p2, rounded.
                        int p1 = (int)Pop(), p2 = (int)Pop();
                        double dist = (ValidPoint(_zp1, p1) && ValidPoint(_zp0, p2))
                            ? (opcode == 0x49 ? GetCur(_zp1, p1) - GetCur(_zp0, p2) : GetOrig(_zp1, p1) - GetOrig(_zp0, p2))
                            : 0;
                        _stack.Add((long)Math.Round(dist));
                        break;
                    }
                    case 0x4B: // MPPEM
                    case 0x4C: // MPS (Punktgröße = ppem, da 72 dpi und 1 em = 1 px)
                        // Both instructions push the same ppem value, 0 if the caller passed none.
                        _stack.Add(_ppem);
                        break;
                    case 0x4F: Pop(); break; // DEBUG: nur ein Operand
                    // b is the top value and a the one beneath, so the comparisons test a against
                    // b in push order.
                    case 0x50: { long b = Pop(), a = Pop(); _stack.Add(a < b ? 1 : 0); break; }
                    case 0x51: { long b = Pop(), a = Pop(); _stack.Add(a <= b ? 1 : 0); break; }
                    case 0x52: { long b = Pop(), a = Pop(); _stack.Add(a > b ? 1 : 0); break; }
                    case 0x53: { long b = Pop(), a = Pop(); _stack.Add(a >= b ? 1 : 0); break; }
                    case 0x54: { long b = Pop(), a = Pop(); _stack.Add(a == b ? 1 : 0); break; } // EQ
                    case 0x55: { long b = Pop(), a = Pop(); _stack.Add(a != b ? 1 : 0); break; }
                    // Applies the current rounding before testing parity. Under RTHG, 2 rounds to
                    // 2.5, Math.Round makes that 2, and ODD pushes 0. Abs is needed because -3 % 2
                    // is -1 in C#.
                    case 0x56: { long a = Pop(); _stack.Add(Math.Abs((long)Math.Round(RoundValue(a)) % 2) == 1 ? 1 : 0); break; } // ODD
                    case 0x57: { long a = Pop(); _stack.Add((long)Math.Round(RoundValue(a)) % 2 == 0 ? 1 : 0); break; } // EVEN
                    case 0x58: // IF
                        // Any nonzero condition runs the true branch. Zero skips to just past the
                        // matching ELSE or EIF, and the EIF itself runs as a no-op.
                        if (Pop() == 0 && !SkipToElseOrEif(code, ref ip, true))
                            return new RunResult(false, "IF: kein passendes ELSE/EIF gefunden");
                        break;
                    case 0x5A: { long b = Pop(), a = Pop(); _stack.Add(a != 0 && b != 0 ? 1 : 0); break; } // AND
                    case 0x5B: { long b = Pop(), a = Pop(); _stack.Add(a != 0 || b != 0 ? 1 : 0); break; } // OR
                    case 0x5C: { long a = Pop(); _stack.Add(a == 0 ? 1 : 0); break; } // NOT
                    case 0x5D: DeltaP(0); break; // DELTAP1
                    // SDB and SDS take the popped values unchecked; DeltaP, DeltaC and
                    // DeltaMagnitude use them directly.
                    case 0x5E: _deltaBase = (int)Pop(); break; // SDB
                    case 0x5F: _deltaShift = (int)Pop(); break; // SDS
                    case 0x60: { long b = Pop(), a = Pop(); _stack.Add(a + b); break; } // ADD
                    case 0x61: { long b = Pop(), a = Pop(); _stack.Add(a - b); break; } // SUB
                    // Plain integer division truncating toward zero on whole-pixel values: 7 / 2
                    // gives 3, and -7 / 2 gives -3.
                    case 0x62: { long b = Pop(), a = Pop(); if (b == 0) return new RunResult(false, "DIV: Division durch Null"); _stack.Add(a / b); break; }
                    case 0x63: { long b = Pop(), a = Pop(); _stack.Add(a * b); break; } // MUL
                    case 0x64: { long a = Pop(); _stack.Add(Math.Abs(a)); break; } // ABS
                    case 0x65: { long a = Pop(); _stack.Add(-a); break; } // NEG
                    case 0x68: case 0x69: case 0x6A: case 0x6B: // ROUND[ab]
                    {
                        // The distance-type bits of the opcode are ignored; only the current round
                        // state is applied.
                        double value = Pop();
                        _stack.Add((long)Math.Round(RoundValue(value)));
                        break;
                    }
                    case 0x71: DeltaP(16); break; // DELTAP2
                    case 0x72: DeltaP(32); break; // DELTAP3
                    case 0x73: DeltaC(0); break; // DELTAC1
                    case 0x74: DeltaC(16); break; // DELTAC2
                    case 0x75: DeltaC(32); break; // DELTAC3
                    case 0x78: // JROT: springt, wenn der Wert ungleich 0 ist
                    {
                        // The condition is on top and the offset beneath it; as in JMPR, the
                        // offset counts from the opcode.
                        long cond = Pop();
                        int offset = (int)Pop();
                        if (cond != 0) { ip += offset - 1; if (ip < 0) return new RunResult(false, "JROT: Sprung vor Programmanfang"); }
                        break;
                    }
                    case 0x79: // JROF: springt, wenn der Wert 0 ist (Gegenstueck zu JROT)
                    {
                        long cond = Pop();
                        int offset = (int)Pop();
                        if (cond == 0) { ip += offset - 1; if (ip < 0) return new RunResult(false, "JROF: Sprung vor Programmanfang"); }
                        break;
                    }
                    case 0x85: Pop(); break; // SCANCTRL (1 Operand)
                    // The selector is discarded and 0 is pushed for every query.
                    case 0x88: Pop(); _stack.Add(0); break; // GETINFO (liefert 0)
                    case 0x8A: // ROLL
                    {
                        if (_stack.Count < 3) return new RunResult(false, "ROLL: zu wenige Werte");
                        // Moves the third value to the top: [a, b, c] becomes [b, c, a].
                        long c = Pop(), b = Pop(), a = Pop();
                        _stack.Add(b);
                        _stack.Add(c);
                        _stack.Add(a);
                        break;
                    }
                    case 0x8B: { long a = Pop(), b = Pop(); _stack.Add(Math.Max(b, a)); break; } // MAX
                    case 0x8C: { long a = Pop(), b = Pop(); _stack.Add(Math.Min(b, a)); break; } // MIN
                    case 0x8D: Pop(); break; // SCANTYPE (1 Operand; Scangrenzen sind hier ohne Wirkung)
                    case 0x8E: Pop(); Pop(); break; // INSTCTRL (2 Operanden)
                    case 0x0E: case 0x4D: case 0x4E: case 0x59: // ohne Wirkung (u. a. FLIPON/FLIPOFF/EIF)
                    case 0x66: case 0x67: case 0x6C: case 0x6D: case 0x6E: case 0x6F: // FLOOR/CEILING/NROUND: Wert bleibt
                        break;
                    default:
                        if (opcode is >= 0xB0 and <= 0xB7)
                        {
                            // PUSHB: the low three opcode bits plus one give 1 to 8 unsigned
                            // bytes.
                            int count = opcode - 0xB0 + 1;
                            for (int i = 0; i < count; i++) _stack.Add(code[ip++]);
                        }
                        else if (opcode is >= 0xB8 and <= 0xBF)
                        {
                            // PUSHW pushes 1 to 8 signed big-endian words.
                            int count = opcode - 0xB8 + 1;
                            for (int i = 0; i < count; i++) { _stack.Add((short)((code[ip] << 8) | code[ip + 1])); ip += 2; }
                        }
                        else if (opcode is >= 0xC0 and <= 0xDF)
                        {
                            // Bit 0x10 sets rp0, 0x08 keeps the minimum distance and 0x04 rounds;
                            // the low two bits are ignored. Opcode 0xCD gives bits 0x0D: minimum
                            // distance and rounding, without setting rp0.
                            int bits = opcode - 0xC0;
                            Mdrp((bits & 0x10) != 0, (bits & 0x08) != 0, (bits & 0x04) != 0);
                        }
                        else if (opcode >= 0xE0)
                        {
                            // Same flag layout as MDRP, taken from the opcode's offset from 0xE0.
                            int bits = opcode - 0xE0;
                            Mirp((bits & 0x10) != 0, (bits & 0x08) != 0, (bits & 0x04) != 0);
                        }
                        else return new RunResult(false, $"unbekannte Instruktion 0x{opcode:X2}");
                        break;
                }
            }
            // Running off the end of the bytes counts as success, which is also how function
            // bodies sliced without ENDF return.
            return new RunResult(true, null);
        }

        /// <summary>Überspringt bis zum passenden ELSE/EIF.
        /// <paramref name="stopAtElse"/> true: bis zum ELSE (falscher IF-Zweig), sonst bis zum EIF.</summary>
        private static bool SkipToElseOrEif(byte[] code, ref int ip, bool stopAtElse)
        {
            // ip starts just past the IF or ELSE opcode. depth counts IFs nested inside the
            // skipped part, so their ELSE and EIF are passed over: in IF(false) IF EIF ELSE the
            // inner EIF lowers depth back to 0 and the outer ELSE stops the scan.
            int depth = 0;
            while (ip < code.Length)
            {
                byte op = code[ip];
                if (op == 0x58) // IF verschachtelt erhöht die Tiefe
                {
                    depth++;
                    ip++;
                    continue;
                }
                if (op == 0x59) // EIF senkt sie; auf der eigenen Ebene ist es das Ziel
                {
                    if (depth == 0)
                    {
                        ip++;
                        return true; // EIF erreicht
                    }
                    depth--;
                    ip++;
                    continue;
                }
                if (op == 0x1B && depth == 0 && stopAtElse)
                {
                    ip++;
                    return true; // ELSE des eigenen Zweigs
                }
                // Inline push data is stepped over so that data bytes equal to the IF, ELSE or EIF
                // opcodes are not taken for instructions.
                ip += 1 + InstructionInlineLength(code, ip);
            }
            // The end of the code was reached without the matching EIF; the caller ends the run
            // with failure.
            return false;
        }

        /// <summary>
        /// Returns the count of inline bytes after the opcode at ip: NPUSHW with count 3 gives 7,
        /// and PUSHB[2] gives 3. A count byte cut off at the end yields the rest of the code, so
        /// the scanning loops stop at the code length.
        /// </summary>
        private static int InstructionInlineLength(byte[] code, int ip)
        {
            byte op = code[ip];
            return op switch
            {
                0x40 => ip + 1 < code.Length ? 1 + code[ip + 1] : code.Length - ip, // NPUSHB
                0x41 => ip + 1 < code.Length ? 1 + 2 * code[ip + 1] : code.Length - ip, // NPUSHW
                >= 0xB0 and <= 0xB7 => op - 0xB0 + 1, // PUSHB
                >= 0xB8 and <= 0xBF => 2 * (op - 0xB8 + 1), // PUSHW
                _ => 0
            };
        }

        /// <summary>
        /// Grows the CVT to exactly index + 1; new entries start at 0.
        /// </summary>
        private void EnsureCvt(int index)
        {
            if (index >= _cvt.Length) Array.Resize(ref _cvt, index + 1);
        }

        /// <summary>
        /// Existing entries can always be written; beyond the table, growth is allowed up to index
        /// 65535.
        /// </summary>
        private bool CvtWritable(int index) =>
            index >= 0 && (index < _cvt.Length || index <= MaxGrowIndex);

        private long Pop()
        {
            // An empty stack yields 0 instead of failing, so missing operands read as point 0,
            // zone 0, index 0 or a zero value.
            if (_stack.Count == 0) return 0;
            long value = _stack[^1];
            _stack.RemoveAt(_stack.Count - 1);
            return value;
        }

        // B5: Round-Modi (RTG/RTHG/RTDG/RDTG/RUTG/ROFF + SROUND/S45ROUND gesetzt)
        private double RoundValue(double v)
        {
            // Modes 1 and 2 work on the magnitude and keep the sign: mode 1 turns -2.7 into -2,
            // and mode 2 turns -2.1 into -3 and 2.1 into 3.
            switch (_roundMode)
            {
                case 1: return Math.Sign(v) * Math.Floor(Math.Abs(v));
                case 2: return Math.Sign(v) * Math.Ceiling(Math.Abs(v));
                case 3: return v;
            }
            // Rasterrunden mit Period/Phase (0,5-Raster = Rasterhalbe/Doppelraster; Periode mehrfach)
            double sign = v < 0 ? -1.0 : 1.0;
            double a = Math.Abs(v);
            // A zero period would divide by zero in the next line, so the value is returned
            // unrounded.
            if (_roundPeriod <= 1e-9) return v;
            // Steps of one period are counted from the phase, with the threshold moving the step
            // boundary: period 1, phase 0.25, threshold 0.5 turns 2.3 into floor(2.55) = 2 and
            // then 2.25.
            double k = Math.Floor((a + _roundThreshold - _roundPhase) / _roundPeriod) * _roundPeriod;
            // The clamp keeps small magnitudes from rounding below the phase, so with a phase
            // every nonzero result is at least the phase.
            if (k < 0) k = 0;
            k += _roundPhase;
            // The sign is restored afterwards, so rounding is symmetric around zero.
            return sign * k;
        }
        private void SetSuperRound(byte selector, double basePeriod)
        {
            // bits 6-7 = Periode: 0 = halber Schritt, 1 = ganzer Schritt, 2 = doppelter Schritt
            // bits 4-5 = Phase: 0, 1/4, 1/2 oder 3/4 der Periode
            // bits 0-3 = Schwellenwert in Achteln der Periode (ab -4/8; 0 = knapp eine Periode)
            double period = (selector & 0xC0) switch
            {
                0x00 => basePeriod / 2,
                0x40 => basePeriod,
                0x80 => basePeriod * 2,
                _ => basePeriod
            };
            // The phase is a fraction of the chosen period, not of the base period.
            double phase = (selector & 0x30) switch
            {
                0x00 => 0,
                0x10 => period / 4,
                0x20 => period / 2,
                _ => period * 3 / 4
            };
            // Threshold nibble 8 gives (8 - 4) / 8 of the period, so selector 0x48 with base 1
            // reproduces RTG. Nibble 0 gives the period minus 1/64, which rounds almost every
            // value up.
            int thres = selector & 15;
            _roundPeriod = period; _roundPhase = phase; _roundThreshold = thres == 0 ? period - 1 / 64.0 : (thres - 4) * period / 8;
            // Setting mode 0 makes the new period, phase and threshold take effect at once.
            _roundMode = 0;
        }

        /// <summary>
        /// Normalizes to unit length so projections are distances. A vector shorter than 1e-9 is
        /// ignored and the previous vector stays.
        /// </summary>
        private void SetVector(double dx, double dy)
        {
            // B2: normalisieren
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) return;
            _pvx = dx / len; _pvy = dy / len;
        }

        /// <summary>
        /// Any zone number other than 0 selects zone 1; SZP and SZPS only let 0 or 1 through.
        /// </summary>
        private PointZone Z(int zone) => zone == 0 ? _zone0 : _zone1;

        /// <summary>
        /// Validation has a side effect: checking a twilight index grows zone 0 to cover it, so
        /// index 100 allocates 101 twilight points. Zone 1 never grows.
        /// </summary>
        private bool ValidPoint(int zone, int p)
        {
            if (zone == 0)
            {
                // Zone 0 (Twilight) ist waehrend des Hintings beschreibbar und waechst bei Bedarf.
                if (p < 0 || p > MaxGrowIndex) return false;
                _zone0.EnsureSize(p);
                return true;
            }
            return p >= 0 && p < _zone1.OrigX.Length;
        }

        /// <summary>
        /// Dot product with the unit vector: with (1,0) it is the x coordinate.
        /// </summary>
        private static double Proj(double px, double py, double vx, double vy) => px * vx + py * vy;

        private double GetOrig(int zone, int p)
        {
            PointZone z = Z(zone);
            return Proj(z.OrigX[p], z.OrigY[p], _pvx, _pvy);
        }

        private double GetCur(int zone, int p)
        {
            PointZone z = Z(zone);
            return Proj(z.CurX[p], z.CurY[p], _pvx, _pvy);
        }

        /// <summary>Verschiebt den Punkt entlang des Projektionsvektors auf den Ziel-Projektionswert.</summary>
        private void SetCur(int zone, int p, double target)
        {
            // Moves along the projection vector by the gap to the target, so the projection
            // becomes the target: with vector (0.6,0.8), point (0,0) and target 5, the point moves
            // to (3,4).
            PointZone z = Z(zone);
            double delta = target - GetCur(zone, p);
            z.CurX[p] += delta * _pvx;
            z.CurY[p] += delta * _pvy;
        }

        private void SetOrig(int zone, int p, double target)
        {
            // Used only by MIAP in the twilight zone, so later original-distance reads see the new
            // twilight position.
            PointZone z = Z(zone);
            double delta = target - Proj(z.OrigX[p], z.OrigY[p], _pvx, _pvy);
            z.OrigX[p] += delta * _pvx;
            z.OrigY[p] += delta * _pvy;
        }

        /// <summary>
        /// An axis counts as touched when the vector has a nonzero part on it; a diagonal vector
        /// marks both axes, so IUP leaves the point alone on both.
        /// </summary>
        private void TouchZone(int zone, int p)
        {
            PointZone z = Z(zone);
            if (Math.Abs(_pvx) > 1e-9) z.TouchedX[p] = true;
            if (Math.Abs(_pvy) > 1e-9) z.TouchedY[p] = true;
        }

        /// <summary>
        /// The point is popped from the stack; an invalid index changes neither the reference
        /// points nor any coordinate. MDAP[0] only touches the point and sets rp0 and rp1.
        /// </summary>
        private void MoveDirectAbsolute(bool round)
        {
            int p = (int)Pop();
            if (!ValidPoint(_zp0, p)) return;
            _rp0 = _rp1 = p; // B4: rp1 := rp0
            if (round) SetCur(_zp0, p, RoundValue(GetCur(_zp0, p)));
            TouchZone(_zp0, p);
        }

        /// <summary>
        /// The CVT index is on top and the point beneath it. A missing CVT entry gives target 0,
        /// and rounding applies to the CVT value before the move.
        /// </summary>
        private void MoveIndirectAbsolute(bool round)
        {
            int cvtIndex = (int)Pop();
            int p = (int)Pop();
            if (!ValidPoint(_zp0, p)) return;
            double target = cvtIndex >= 0 && cvtIndex < _cvt.Length ? _cvt[cvtIndex] : 0;
            if (round) target = RoundValue(target);
            if (_zp0 == 0) SetOrig(0, p, target);
            SetCur(_zp0, p, target);
            _rp0 = _rp1 = p;
            TouchZone(_zp0, p);
        }

        /// <summary>SHP: verschiebt aktuelle Punkte, um den Betrag des Bezugspunkts.</summary>
        private void Shp(bool useRp2)
        {
            // The shift is the reference point's current minus original projection: a reference
            // moved from 10 to 12 shifts each listed point by 2.
            int refIdx = useRp2 ? _rp2 : _rp1;
            int refZone = useRp2 ? _zp2 : _zp1;
            double refShift = ValidPoint(refZone, refIdx)
                ? GetCur(refZone, refIdx) - GetOrig(refZone, refIdx)
                : 0;
            // The loop count is taken and reset before the points are popped, so it is back to 1
            // even when points are skipped as invalid.
            int count = _loop;
            _loop = 1;
            for (int i = 0; i < count; i++)
            {
                int p = (int)Pop();
                if (!ValidPoint(_zp2, p)) continue;
                SetCur(_zp2, p, GetCur(_zp2, p) + refShift);
                TouchZone(_zp2, p);
            }
        }

        /// <summary>SHC: verschiebt die ganze Kontur um den Betrag des Bezugspunkts.</summary>
        private void Shc(bool useRp2)
        {
            // The contour index is popped before the reference is checked, so it is consumed even
            // when nothing moves.
            int contourIdx = (int)Pop();
            int refIdx = useRp2 ? _rp2 : _rp1;
            int refZone = useRp2 ? _zp2 : _zp1;
            if (!ValidPoint(refZone, refIdx)) return;
            double delta = GetCur(refZone, refIdx) - GetOrig(refZone, refIdx);
            // Twilight points have no contours, so the whole of zone 0 is shifted instead.
            if (_zp2 == 0) { ShiftAllInZone(0, delta, refZone, refIdx); return; }
            // c0 tracks the first point of the current contour as one past the previous end.
            int c0 = 0, currentContour = 0;
            foreach (int end in _contourEnds)
            {
                if (currentContour == contourIdx && end >= c0 && end < _zone1.OrigX.Length)
                {
                    // The reference point is skipped because it has already moved; shifting it
                    // again would double its shift. An out-of-range contour index moves nothing.
                    for (int i = c0; i <= end; i++) { if (refZone == 1 && i == refIdx) continue; SetCur(1, i, GetCur(1, i) + delta); TouchZone(1, i); }
                    break;
                }
                c0 = end + 1;
                currentContour++;
            }
        }

        /// <summary>SHZ: verschiebt alle Zonenpunkte um den Betrag des Bezugspunkts.</summary>
        private void Shz(bool useRp2)
        {
            // SHZ pops no operand here; the zone shifted is zp2.
            int refIdx = useRp2 ? _rp2 : _rp1;
            int refZone = useRp2 ? _zp2 : _zp1;
            if (!ValidPoint(refZone, refIdx)) return;
            double delta = GetCur(refZone, refIdx) - GetOrig(refZone, refIdx);
            ShiftAllInZone(_zp2, delta, refZone, refIdx);
        }

        /// <summary>
        /// Every other point in the zone moves by delta and is touched on the vector's axes.
        /// </summary>
        private void ShiftAllInZone(int zone, double delta, int refZone, int refIdx)
        {
            PointZone z = Z(zone);
            // Der Bezugspunkt ist schon verschoben und bleibt stehen.
            for (int i = 0; i < z.OrigX.Length; i++) { if (zone == refZone && i == refIdx) continue; SetCur(zone, i, GetCur(zone, i) + delta); TouchZone(zone, i); }
        }

        /// <summary>SHPIX: verschiebt aktuelle Punkte um einen Festbetrag.</summary>
        private void ShPix()
        {
            // The amount is on top and taken as whole pixels; the loop's point indices lie beneath
            // it.
            double amount = Pop();
            int count = _loop;
            _loop = 1;
            for (int i = 0; i < count; i++)
            {
                int p = (int)Pop();
                if (!ValidPoint(_zp2, p)) continue;
                SetCur(_zp2, p, GetCur(_zp2, p) + amount);
                TouchZone(_zp2, p);
            }
        }

        private void AlignRp()
        {
            // With an invalid rp0, the loop count is reset but no point operands are popped; they
            // remain on the stack.
            if (!ValidPoint(_zp0, _rp0)) { _loop = 1; return; }
            double target = GetCur(_zp0, _rp0);
            int count = _loop;
            _loop = 1;
            for (int i = 0; i < count; i++)
            {
                int p = (int)Pop();
                if (!ValidPoint(_zp2, p)) continue;
                SetCur(_zp2, p, target);
                TouchZone(_zp2, p);
            }
        }

        /// <summary>ISECT: Schnittpunkt zweier Geraden.</summary>
        private void Isect()
        {
            // The five operands are popped in this order, so dest is the deepest; all five points
            // are in zp2.
            int a0 = (int)Pop(), a1 = (int)Pop(), b0 = (int)Pop(), b1 = (int)Pop(), dest = (int)Pop();
            if (!ValidPoint(_zp2, a0) || !ValidPoint(_zp2, a1) || !ValidPoint(_zp2, b0)
                || !ValidPoint(_zp2, b1) || !ValidPoint(_zp2, dest)) return;
            PointZone z = Z(_zp2);
            double x1 = z.CurX[a0], y1 = z.CurY[a0], x2 = z.CurX[a1], y2 = z.CurY[a1];
            double x3 = z.CurX[b0], y3 = z.CurY[b0], x4 = z.CurX[b1], y4 = z.CurY[b1];
            // Standard line-line intersection with t measured along a0 to a1: a (0,0)-(2,2) and b
            // (0,2)-(2,0) give denom -8, numerator -4, t = 0.5 and the point (1,1).
            double denom = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            if (Math.Abs(denom) < 1e-9) return; // parallel: unveraendert
            double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / denom;
            z.CurX[dest] = x1 + t * (x2 - x1);
            z.CurY[dest] = y1 + t * (y2 - y1);
            // Both flags are set directly, whatever the projection vector; original coordinates
            // are left unchanged.
            z.TouchedX[dest] = true;
            z.TouchedY[dest] = true;
        }

        /// <summary>MDRP: bewegt Punkt p so, dass er den Originalabstand zum Referenzpunkt rp0 erhaelt.</summary>
        private void Mdrp(bool setRp0, bool keepMinDist, bool round)
        {
            // The distance comes from original projections and its sign is kept. The minimum
            // applies before rounding: original -1.3 under RTG stays 1.3, rounds to 1, and the
            // point lands 1 below rp0's current position.
            int p = (int)Pop();
            if (!ValidPoint(_zp2, p) || !ValidPoint(_zp0, _rp0)) return;
            double origDist = GetOrig(_zp2, p) - GetOrig(_zp0, _rp0);
            double sign = origDist < 0 ? -1 : 1;
            double dist = Math.Abs(origDist);
            if (keepMinDist && dist < _minDistance) dist = _minDistance;
            if (round) dist = RoundValue(dist);
            double newCur = GetCur(_zp0, _rp0) + sign * dist;
            SetCur(_zp2, p, newCur);
            TouchZone(_zp2, p);
            // rp1 takes the old rp0 before setRp0 may replace rp0 with p.
            _rp1 = _rp0;
            _rp2 = p;
            if (setRp0) { _rp0 = p; }
        }

        /// <summary>MIRP: bewegt Punkt p auf den CVT-Abstand zum Referenzpunkt.</summary>
        private void Mirp(bool setRp0, bool keepMinDist, bool round)
        {
            // The CVT index is on top and the point beneath it; a missing entry counts as distance
            // 0.
            int cvtIndex = (int)Pop();
            int p = (int)Pop();
            if (!ValidPoint(_zp2, p) || !ValidPoint(_zp0, _rp0)) return;
            double cvtDist = cvtIndex >= 0 && cvtIndex < _cvt.Length ? _cvt[cvtIndex] : 0;
            double origDist = GetOrig(_zp2, p) - GetOrig(_zp0, _rp0);
            // Compares signed values: CVT 3 against original 1.5 differs by 1.5, which exceeds the
            // 17/16 default, so 1.5 is used. The sign comes from the distance chosen after this
            // check.
            if (Math.Abs(cvtDist - origDist) > _cutIn) cvtDist = origDist; // Cut-In: zu weit entfernter CVT-Wert gilt nicht
            double sign = cvtDist < 0 ? -1 : 1;
            double dist = Math.Abs(cvtDist);
            if (keepMinDist && dist < _minDistance) dist = _minDistance; // B5
            if (round) dist = RoundValue(dist);
            double newCur = GetCur(_zp0, _rp0) + sign * dist;
            SetCur(_zp2, p, newCur);
            TouchZone(_zp2, p);
            _rp1 = _rp0;
            _rp2 = p;
            if (setRp0) { _rp0 = p; }
        }

        /// <summary>DELTAP: verschiebt Punkte bei passender ppem.</summary>
        private void DeltaP(int baseOffset)
        {
            // DELTAP1/2/3 unterscheiden sich nur im Basis-Versatz (0/16/32).
            int count = (int)Pop();
            // Each pass pops a point and then its argument byte. The ppem is the delta base plus
            // the opcode offset plus the high nibble: with base 9, DELTAP1 and argument 0x3F it
            // applies at 12 ppem with +1 px. Pairs are still popped when ppem is 0, and the point
            // is taken from zp1.
            for (int i = 0; i < count; i++)
            {
                int p = (int)Pop();
                int opValue = (int)Pop();
                if (_ppem <= 0 || _deltaBase + baseOffset + (opValue >> 4) != _ppem) continue;
                double mag = DeltaMagnitude(opValue & 15);
                if (ValidPoint(_zp1, p)) { SetCur(_zp1, p, GetCur(_zp1, p) + mag); TouchZone(_zp1, p); }
            }
        }

        /// <summary>DELTAC: veraendert einen CVT-Wert bei passender ppem.</summary>
        private void DeltaC(int baseOffset)
        {
            // Same pair layout and ppem rule as DeltaP, with a CVT index in place of the point.
            int count = (int)Pop();
            for (int i = 0; i < count; i++)
            {
                int cvtIdx = (int)Pop();
                int opValue = (int)Pop();
                // DELTAC1/2/3: analoger Basis-Versatz (0/16/32).
                if (_ppem <= 0 || _deltaBase + baseOffset + (opValue >> 4) != _ppem) continue;
                if (!CvtWritable(cvtIdx)) continue;
                double mag = DeltaMagnitude(opValue & 15);
                EnsureCvt(cvtIdx);
                // The CVT may now hold fractions of a pixel; RCVT rounds them, while MIAP and MIRP
                // use them unrounded.
                _cvt[cvtIdx] += mag;
            }
        }

        /// <summary>
        /// Nibbles 0 to 7 map to -8 to -1 steps and 8 to 15 to +1 to +8 steps, so no nibble means
        /// zero. With shift 3 one step is 1/8 px.
        /// </summary>
        private double DeltaMagnitude(int nibble)
        {
            double mult = 1 << _deltaShift;
            return (nibble >= 8 ? nibble - 7 : nibble - 8) / mult;
        }

        /// <summary>IUP: interpoliert unberuehrte Punkte nach den Konturen.</summary>
        private void Iup(bool interpolateX)
        {
            // Works only on zone 1, along one axis at a time, using that axis's touched flags.
            double[] orig = interpolateX ? _zone1.OrigX : _zone1.OrigY;
            double[] cur = interpolateX ? _zone1.CurX : _zone1.CurY;
            bool[] touched = interpolateX ? _zone1.TouchedX : _zone1.TouchedY;
            int c0 = 0;
            foreach (int c1 in _contourEnds)
            {
                // A contour end that lies before the start or past the last point is skipped, but
                // the next contour still starts after it.
                if (c1 < c0 || c1 >= orig.Length) { c0 = c1 + 1; continue; }
                InterpolateContour(orig, cur, touched, c0, c1);
                c0 = c1 + 1;
            }
        }

        /// <summary>IUP-Interpolation einer geschlossenen Kontur (start..end).</summary>
        private static void InterpolateContour(double[] orig, double[] cur, bool[] touched, int start, int end)
        {
            // A contour with no touched point keeps its coordinates; one touched point shifts all
            // others by its movement.
            int n = end - start + 1;
            if (n <= 0) return;
            List<int> touchedIdx = [];
            for (int i = start; i <= end; i++) if (touched[i]) touchedIdx.Add(i);
            if (touchedIdx.Count == 0) return;
            if (touchedIdx.Count == 1)
            {
                // IUP mit nur einem verschobenen Punkt verschiebt alle anderen Punkte um denselben Betrag.
                int t = touchedIdx[0];
                double shift = cur[t] - orig[t];
                for (int i = start; i <= end; i++) if (i != t) cur[i] = orig[i] + shift;
                return;
            }
            // Each touched point is paired with the next, wrapping from the last to the first, so
            // every untouched run between two touched points is handled once.
            for (int k = 0; k < touchedIdx.Count; k++)
            {
                int i1 = touchedIdx[k];
                int i2 = touchedIdx[(k + 1) % touchedIdx.Count];
                InterpolateBetween(orig, cur, i1, i2, start, end, n);
            }
        }

        private static void InterpolateBetween(double[] orig, double[] cur, int i1, int i2, int start, int end, int count)
        {
            // Walks the untouched points from just after i1 up to i2 in contour order, wrapping at
            // the end; adjacent touched points leave nothing to do.
            double o1 = orig[i1], o2 = orig[i2], c1 = cur[i1], c2 = cur[i2];
            double lo = Math.Min(o1, o2), hi = Math.Max(o1, o2);
            for (int i = Next(i1, start, end); i != i2; i = Next(i, start, end))
            {
                // Equal originals would make the interpolation below divide by zero, so points
                // shift like i1 if their original is not above o1, otherwise like i2.
                if (o1 == o2)
                {
                    // Punkte verschieben sich wie der Klammerpunkt auf ihrer Seite
                    cur[i] = orig[i] + (orig[i] <= o1 ? c1 - o1 : c2 - o2);
                }
                else if (orig[i] < lo)
                {
                    // vor i1/i2: gleiche Endverschiebung wie der orig-naechste Klammerpunkt
                    int k = o1 < o2 ? i1 : i2;
                    cur[i] = orig[i] + (cur[k] - orig[k]);
                }
                else if (orig[i] > hi)
                {
                    int k = o1 > o2 ? i1 : i2;
                    cur[i] = orig[i] + (cur[k] - orig[k]);
                }
                else
                {
                    // With o1 = 10, c1 = 12, o2 = 20 and c2 = 21, a point at 15 gets t = 0.5 and
                    // lands at 16.5; a point at 5, below both, shifts +2 like i1 and lands at 7.
                    double t = (orig[i] - o1) / (o2 - o1);
                    cur[i] = c1 + (c2 - c1) * t;
                }
            }
        }

        /// <summary>
        /// Steps to the next point of a closed contour, wrapping from end back to start.
        /// </summary>
        private static int Next(int i, int start, int end) => i == end ? start : i + 1;
    }
}
