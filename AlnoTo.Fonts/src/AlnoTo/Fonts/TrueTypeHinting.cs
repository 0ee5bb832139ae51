/*
 * Runs TrueType instruction programs against one glyph's outline and returns the moved
 * coordinates. Hint builds one Interpreter per call and passes the font program, the control value
 * program and then the glyph program through Execute in that order. Functions, control values and
 * graphics state set by an earlier program stay in force for the later ones, and the first failure
 * stops the chain. Execute decodes bytes one at a time and keeps a stack of whole numbers. It
 * hands point moves to helpers that work on two PointSet zones through one unit vector, which both
 * measures and moves points. Each move marks points as touched so IUP can interpolate the
 * remaining points along each contour. An instruction count shared by all programs, and a limit on
 * call depth, end runaway programs with a failed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Fonts;

/// <summary>Static interpreter for TrueType glyph hinting programs.</summary>
/// <remarks>
/// Executes the TrueType hinting instruction set (per the OpenType specification) against a
/// glyph's scaled outline, moving points along the freedom vector so strokes fall on the pixel
/// grid.
/// </remarks>
public static class TrueTypeHinting
{
    /// <summary>Hints a glyph outline using its font's fpgm and prep programs.</summary>
    /// <param name="fpgm">The font program (<c>fpgm</c> table) bytes.</param>
    /// <param name="prep">The control value program (<c>prep</c> table) bytes.</param>
    /// <param name="glyphProgram">The glyph's <c>glyf</c> instruction bytes.</param>
    /// <param name="x">Glyph point X coordinates, with phantom points appended.</param>
    /// <param name="y">Glyph point Y coordinates, with phantom points appended.</param>
    /// <param name="contourEnds">Index of the last point of each contour, phantom points excluded.</param>
    /// <param name="cvt">Control value table.</param>
    /// <param name="ppem">Pixels per em, as a whole number; delta instructions only apply when positive.</param>
    /// <returns>The hinted coordinates and how the interpreter finished.</returns>
    public static TrueTypeHintResult Hint(
        byte[] fpgm, byte[] prep, byte[] glyphProgram,
        IReadOnlyList<double> x, IReadOnlyList<double> y, IReadOnlyList<int> contourEnds,
        IReadOnlyList<double>? cvt = null, int ppem = 0)
    {
        // fpgm and prep may be null or empty, and are then skipped. The glyph program and the
        // point data must be present. An empty glyph program returns the unhinted coordinates as
        // completed.
        ArgumentNullException.ThrowIfNull(glyphProgram);
        ArgumentNullException.ThrowIfNull(x);
        ArgumentNullException.ThrowIfNull(y);
        ArgumentNullException.ThrowIfNull(contourEnds);
        // Both coordinate lists index the same points, so a length mismatch is rejected before any
        // array is built. contourEnds is not checked against the point count here; ends that fall
        // out of range are skipped later, where contours are walked.
        if (x.Count != y.Count)
            throw new ArgumentException("Coordinate arrays must be the same length.");

        // This one interpreter holds all state for the call and is not reset between programs. The
        // glyph program therefore starts with the round state, vector, zone pointers, loop count,
        // storage and control values that prep left behind.
        TrueTypeHinting.Interpreter interpreter = new TrueTypeHinting.Interpreter(x, y, contourEnds, cvt, ppem);
        if (fpgm is { Length: > 0 })
        {
            // A failure here returns the coordinates as they stand. Neither prep nor the glyph
            // program has touched them at that point.
            TrueTypeHinting.ExecutionResult fontResult = interpreter.Execute(fpgm);
            if (!fontResult.Succeeded)
                return interpreter.BuildResult(false, "fpgm: " + fontResult.ErrorMessage);
        }
        // prep runs only after fpgm has succeeded, so any function it calls must already be
        // defined by then.
        if (prep is { Length: > 0 })
        {
            TrueTypeHinting.ExecutionResult prepResult = interpreter.Execute(prep);
            if (!prepResult.Succeeded)
                return interpreter.BuildResult(false, "prep: " + prepResult.ErrorMessage);
        }

        // The instruction budget is counted across all three programs together. A long fpgm or
        // prep leaves fewer instructions for the glyph program.
        TrueTypeHinting.ExecutionResult result = interpreter.Execute(glyphProgram);
        // The stop reason is prefixed with the name of the program that failed, for example
        // "glyph: division by zero". On success it is null.
        return interpreter.BuildResult(result.Succeeded, result.Succeeded ? null : "glyph: " + result.ErrorMessage);
    }

    /// <summary>Execution status of one hinting program.</summary>
    /// <param name="Succeeded">True when the program ended at <c>ENDF</c> or by running off its bytes.</param>
    /// <param name="ErrorMessage">Why the program stopped short, when not succeeded; otherwise null.</param>
    private sealed record ExecutionResult(bool Succeeded, string? ErrorMessage);

    /// <summary>Mutable point store of one zone.</summary>
    private sealed class PointSet
    {
        /// <summary>Unhinted X coordinates of every point.</summary>
        public double[] OriginalX;

        /// <summary>Unhinted Y coordinates of every point.</summary>
        public double[] OriginalY;

        /// <summary>Working X coordinates of every point.</summary>
        public double[] CurrentX;

        /// <summary>Working Y coordinates of every point.</summary>
        public double[] CurrentY;

        /// <summary>Set once a point has been moved along the X axis.</summary>
        public bool[] TouchedX;

        /// <summary>Set once a point has been moved along the Y axis.</summary>
        public bool[] TouchedY;

        /// <summary>Creates a zone whose working coordinates start as copies of the given ones.</summary>
        public PointSet(double[] x, double[] y)
        {
            // The original arrays are kept by reference, not copied, so the given arrays become
            // the zone's unhinted data. Only MIAP in the twilight zone writes to them.
            this.OriginalX = x;
            this.OriginalY = y;
            // The working coordinates are separate clones. Moving a point therefore never disturbs
            // the original positions that MD, GC, MDRP, MIRP, SHP and IUP measure against.
            this.CurrentX = (double[])x.Clone();
            this.CurrentY = (double[])y.Clone();
            this.TouchedX = new bool[x.Length];
            this.TouchedY = new bool[y.Length];
        }

        /// <summary>
        /// Pads the zone arrays with untouched points so the given index resolves.
        /// </summary>
        public void EnsureCapacity(int index)
        {
            // Programs call this with the highest index they address, and in practice only the
            // twilight zone needs padding, because it starts empty. New slots are zero and
            // untouched: addressing point 4 in an empty zone gives five points at (0, 0).
            if (index < this.OriginalX.Length)
                return;

            // All six arrays are resized to the same length, so the per-point arrays stay aligned
            // by index.
            int grown = index + 1;
            Array.Resize(ref this.OriginalX, grown);
            Array.Resize(ref this.OriginalY, grown);
            Array.Resize(ref this.CurrentX, grown);
            Array.Resize(ref this.CurrentY, grown);
            Array.Resize(ref this.TouchedX, grown);
            Array.Resize(ref this.TouchedY, grown);
        }
    }

    /// <summary>Interpreter state and instruction set for one font's hinting programs.</summary>
    private sealed class Interpreter
    {
        /// <summary>Per-run instruction budget; bounds looping or corrupt programs.</summary>
        private const int InstructionBudget = 200_000;

        /// <summary>Maximum <c>CALL</c> nesting depth before the run is abandoned.</summary>
        private const int MaximumCallDepth = 16;

        /// <summary>The glyph zone (zone 1).</summary>
        private readonly PointSet glyphZone;

        /// <summary>Index of the last point of each contour.</summary>
        private readonly IReadOnlyList<int> contourEnds;

        /// <summary>Control value table.</summary>
        private double[] controlValues;

        /// <summary>Pixels per em the glyph is rasterized at.</summary>
        private readonly int ppem;

        /// <summary>Vertical component of the vector shared by freedom and projection.</summary>
        private double vectorY;

        /// <summary>Reference point 0.</summary>
        private int referencePoint0;

        /// <summary>Reference point 1.</summary>
        private int referencePoint1;

        /// <summary>Reference point 2.</summary>
        private int referencePoint2;

        /// <summary>Total number of instructions executed across all programs and calls.</summary>
        private int operations;

        /// <summary>Current <c>CALL</c> nesting depth.</summary>
        private int callDepth;

        /// <summary>Round state: 0 grid rounding, 1 down, 2 up, 3 off.</summary>
        private int roundState;

        /// <summary>Phase of the grid rounding.</summary>
        private double roundPhase;

        /// <summary>The twilight zone (zone 0), grown on demand.</summary>
        private readonly PointSet twilightZone = new PointSet(Array.Empty<double>(), Array.Empty<double>());

        /// <summary>Function definitions installed by <c>FDEF</c>, keyed by function number.</summary>
        private readonly Dictionary<int, byte[]> functions = new Dictionary<int, byte[]>();

        /// <summary>Storage area written by <c>WS</c> and read by <c>RS</c>.</summary>
        private readonly Dictionary<int, long> storage = new Dictionary<int, long>();

        /// <summary>Interpreter stack.</summary>
        private readonly List<long> stack = new List<long>(64);

        /// <summary>Horizontal component of the vector shared by freedom and projection.</summary>
        private double vectorX = 1.0;

        /// <summary>Zone pointer 0.</summary>
        private int zonePointer0 = 1;

        /// <summary>Zone pointer 1.</summary>
        private int zonePointer1 = 1;

        /// <summary>Zone pointer 2.</summary>
        private int zonePointer2 = 1;

        /// <summary>Repetition count of the next looping instruction.</summary>
        private int loop = 1;

        /// <summary>Period of the grid rounding.</summary>
        private double roundPeriod = 1.0;

        /// <summary>Threshold of the grid rounding.</summary>
        private double roundThreshold = 0.5;

        /// <summary>Minimum distance kept by <c>MDRP</c> and <c>MIRP</c>.</summary>
        private double minimumDistance = 1.0;

        /// <summary>Largest disagreement allowed before <c>MIRP</c> trusts distance over the control value.</summary>
        private double controlValueCutoff = 17.0 / 16.0;

        /// <summary>Delta base set by <c>SDB</c>.</summary>
        private int deltaBase = 9;

        /// <summary>Delta shift set by <c>SDS</c>.</summary>
        private int deltaShiftExponent = 3;

        /// <summary>
        /// Creates the interpreter state for one glyph, copying its coordinates into the glyph zone.
        /// </summary>
        public Interpreter(IReadOnlyList<double> x, IReadOnlyList<double> y, IReadOnlyList<int> contourEnds,
            IReadOnlyList<double>? cvt, int ppem)
        {
            // ToArray copies the caller's lists, so hinting never alters the input coordinates.
            // Phantom points become ordinary glyph-zone points that programs may address. IUP
            // reaches them only if contourEnds covers them.
            this.glyphZone = new TrueTypeHinting.PointSet(x.ToArray(), y.ToArray());
            this.contourEnds = contourEnds;
            // A missing table becomes an empty array. RCVT, MIAP and MIRP then read 0 for every
            // index until WCVTP or DELTAC grows the table.
            this.controlValues = cvt != null ? cvt.ToArray() : Array.Empty<double>();
            this.ppem = ppem;
        }

        /// <summary>Packages the hinted glyph coordinates with a completion flag and optional stop reason.</summary>
        /// <param name="completed">Whether execution finished normally rather than bailing out.</param>
        /// <param name="stoppedAt">Why execution stopped, when incomplete; otherwise null.</param>
        public TrueTypeHintResult BuildResult(bool completed, string? stoppedAt)
        {
            // The result holds the glyph zone's working arrays themselves, not copies, and they
            // include any phantom points. Twilight points are not part of the result.
            return new TrueTypeHintResult(glyphZone.CurrentX, glyphZone.CurrentY, completed, stoppedAt);
        }

        /// <summary>Decodes and executes instructions until the program ends or stops.</summary>
        public ExecutionResult Execute(byte[] program)
        {
            // index always points at the next byte to decode. Opcodes that carry inline data, and
            // jumps, advance it themselves inside the switch.
            int index = 0;
            while (index < program.Length)
            {
                // The counter is checked before each decode and is shared by nested CALL and
                // LOOPCALL runs through the same field. A loop in fpgm and a loop in the glyph
                // program therefore draw on one limit of 200,000 instructions.
                if (++this.operations > InstructionBudget)
                    return new ExecutionResult(false, "instruction budget exhausted");

                byte opcode = program[index++];
                // Each case either finishes and moves on to the next byte, or returns a failed
                // ExecutionResult. A failed result unwinds every nested Execute without running
                // any later instruction.
                switch (opcode)
                {
                    // SVTCA, SPVTCA, SFVTCA: one vector serves as both freedom and projection.
                    case 0x00: this.vectorX = 0.0; this.vectorY = 1.0; break;
                    // The vector starts as (1, 0), the X axis. In each pair the even opcode
                    // selects Y and the odd one X. Freedom and projection are one vector here, so
                    // the SPVTCA and SFVTCA forms also change the direction in which later moves
                    // travel.
                    case 0x01: this.vectorX = 1.0; this.vectorY = 0.0; break;
                    case 0x02: this.vectorX = 0.0; this.vectorY = 1.0; break;
                    case 0x03: this.vectorX = 1.0; this.vectorY = 0.0; break;
                    case 0x04: this.vectorX = 0.0; this.vectorY = 1.0; break;
                    case 0x05: this.vectorX = 1.0; this.vectorY = 0.0; break;

                    // SPVTL and SFVTL: aim the vector along the line through two points.
                    case 0x06: case 0x07: case 0x08: case 0x09:
                    {
                        // The first popped point is read from zone pointer 2 and the second from
                        // zone pointer 1. If either point cannot be addressed, the vector keeps
                        // its previous value.
                        int first = (int)this.PopOperand();
                        int second = (int)this.PopOperand();
                        if (this.IsAddressable(this.zonePointer2, first) && this.IsAddressable(this.zonePointer1, second))
                        {
                            TrueTypeHinting.PointSet reference = this.Zone(this.zonePointer1);
                            TrueTypeHinting.PointSet measured = this.Zone(this.zonePointer2);
                            double dx = measured.CurrentX[first] - reference.CurrentX[second];
                            double dy = measured.CurrentY[first] - reference.CurrentY[second];
                            if (opcode == 0x07 || opcode == 0x09)
                            {
                                // The [1] forms take the perpendicular of the line.
                                double previous = -dy;
                                // Turning (dx, dy) into (-dy, dx) is a quarter turn
                                // counterclockwise. For example, a line from (0, 0) to (10, 0)
                                // gives (0, 10), which normalizes to (0, 1).
                                dy = dx;
                                dx = previous;
                            }
                            // SetVector normalizes its input, so only the direction between the
                            // two points matters. Coincident points leave the vector unchanged.
                            this.SetVector(dx, dy);
                        }
                        break;
                    }

                    // SPVFS and SFVFS: set the vector from stack values.
                    case 0x0A: case 0x0B:
                    {
                        // Y is popped before X because it was pushed last. Pushing 3 and then 4
                        // gives the direction (0.6, 0.8) after normalizing.
                        double deltaY = this.PopOperand();
                        double deltaX = this.PopOperand();
                        this.SetVector(deltaX, deltaY);
                        break;
                    }

                    // SFVTPV: freedom and projection already share one vector.
                    case 0x0E: break;

                    // ISECT
                    case 0x0F: this.Intersect(); break;

                    // SRP0, SRP1, SRP2
                    case 0x10: this.referencePoint0 = (int)this.PopOperand(); break;
                    case 0x11: this.referencePoint1 = (int)this.PopOperand(); break;
                    case 0x12: this.referencePoint2 = (int)this.PopOperand(); break;

                    // SZP0, SZP1, SZP2
                    case 0x13: case 0x14: case 0x15:
                    {
                        // Only zones 0 and 1 exist, so any other value stops the program. The Zone
                        // helper relies on this check, because it maps every nonzero number to the
                        // glyph zone.
                        int zone = (int)this.PopOperand();
                        if (zone != 0 && zone != 1)
                            return new ExecutionResult(false, $"zone pointer {zone} out of range in opcode 0x{opcode:X2}");

                        if (opcode == 0x13)
                            this.zonePointer0 = zone;
                        else if (opcode == 0x14)
                            this.zonePointer1 = zone;
                        else
                            this.zonePointer2 = zone;
                        break;
                    }

                    // SZPS
                    case 0x16:
                    {
                        int zone = (int)this.PopOperand();
                        if (zone != 0 && zone != 1)
                            return new ExecutionResult(false, $"zone pointer {zone} out of range in SZPS");

                        this.zonePointer0 = this.zonePointer1 = this.zonePointer2 = zone;
                        break;
                    }

                    // SLOOP
                    case 0x17: this.loop = Math.Max(1, (int)this.PopOperand()); break;

                    // RTG, RTHG, RTDG, RDTG, RUTG, ROFF, SROUND, S45ROUND
                    case 0x18:
                        // Round state 0 means grid rounding controlled by period, phase and
                        // threshold. RTG, RTHG and RTDG share state 0 and differ only in those
                        // three values. Under RTG, 2.4 rounds to 2 and 2.6 rounds to 3.
                        this.roundState = 0;
                        this.roundPeriod = 1.0;
                        this.roundPhase = 0.0;
                        this.roundThreshold = 0.5;
                        break;
                    // RTHG keeps the period at 1 but sets the phase to 0.5, so values land on half
                    // pixels: 2.4 rounds to 2.5 and 3.2 to 3.5.
                    case 0x19:
                        this.roundState = 0;
                        this.roundPeriod = 1.0;
                        this.roundPhase = 0.5;
                        this.roundThreshold = 0.5;
                        break;
                    // RTDG halves the period and the threshold, so values land on multiples of
                    // 0.5: 1.3 rounds to 1.5 and 1.2 to 1.0.
                    case 0x3D:
                        this.roundState = 0;
                        this.roundPeriod = 0.5;
                        this.roundPhase = 0.0;
                        this.roundThreshold = 0.25;
                        break;
                    // These three opcodes change only roundState. Round ignores period, phase and
                    // threshold in states 1 to 3.
                    case 0x7D: this.roundState = 1; break;
                    case 0x7C: this.roundState = 2; break;
                    case 0x7A: this.roundState = 3; break;
                    // The popped value is cut to its low byte before it is decoded. S45ROUND uses
                    // a base grid period of √2/2 instead of 1.
                    case 0x76: this.SetSuperRound((byte)this.PopOperand(), 1.0); break;
                    case 0x77: this.SetSuperRound((byte)this.PopOperand(), Math.Sqrt(2.0) / 2.0); break;

                    // SMD
                    case 0x1A: this.minimumDistance = this.PopOperand(); break;

                    // ELSE: reached after a true IF branch, so skip to the matching EIF.
                    case 0x1B:
                        // ELSE runs only after a true IF, because a false IF skips past the ELSE
                        // itself. SkipOffset with jump set to false ignores ELSE bytes and stops
                        // just after the matching EIF.
                        if (!SkipOffset(program, ref index, false))
                            return new ExecutionResult(false, "ELSE without matching EIF");
                        break;

                    // JMPR
                    case 0x1C:
                    {
                        // The offset is relative to the JMPR byte, but index already points past
                        // it, hence the minus one: JMPR at byte 10 with offset 5 continues at byte
                        // 15. A jump that lands at or past the end finishes the program as
                        // succeeded.
                        int offset = (int)this.PopOperand();
                        index += offset - 1;
                        if (index < 0)
                            return new ExecutionResult(false, "jump before start of program");
                        break;
                    }

                    // SCVTCI
                    case 0x1D: this.controlValueCutoff = this.PopOperand(); break;

                    // DUP, POP, CLEAR, SWAP, DEPTH, CINDEX, MINDEX
                    case 0x20:
                        // Most instructions read a zero from an empty stack through PopOperand.
                        // DUP, SWAP, CINDEX, MINDEX and ROLL instead stop the program when entries
                        // are missing.
                        if (this.stack.Count == 0)
                            return new ExecutionResult(false, "DUP on empty stack");
                        this.stack.Add(this.stack[this.stack.Count - 1]);
                        break;
                    case 0x21: this.PopOperand(); break;
                    case 0x22: this.stack.Clear(); break;
                    case 0x23:
                    {
                        if (this.stack.Count < 2)
                            return new ExecutionResult(false, "SWAP needs two stack entries");
                        long below = this.stack[this.stack.Count - 2];
                        long top = this.stack[this.stack.Count - 1];
                        this.stack[this.stack.Count - 1] = below;
                        this.stack[this.stack.Count - 2] = top;
                        break;
                    }
                    // DEPTH pushes the count taken before its own push. An empty stack yields 0,
                    // and a stack of three entries gains a fourth entry holding 3.
                    case 0x24: this.stack.Add(this.stack.Count); break;
                    case 0x25:
                    {
                        // Depth 1 means the top entry. With the stack at [7, 8, 9] after the
                        // operand 3 is popped, CINDEX pushes 7 to give [7, 8, 9, 7], while MINDEX
                        // moves the 7 to give [8, 9, 7].
                        int depth = (int)this.PopOperand();
                        if (depth < 1 || depth > this.stack.Count)
                            return new ExecutionResult(false, "CINDEX index out of range");
                        this.stack.Add(this.stack[this.stack.Count - depth]);
                        break;
                    }
                    case 0x26:
                    {
                        int depth = (int)this.PopOperand();
                        if (depth < 1 || depth > this.stack.Count)
                            return new ExecutionResult(false, "MINDEX index out of range");
                        long value = this.stack[this.stack.Count - depth];
                        this.stack.RemoveAt(this.stack.Count - depth);
                        this.stack.Add(value);
                        break;
                    }

                    // UTP
                    case 0x29:
                    {
                        // UTP clears the touched flags on both axes regardless of the vector, so
                        // either IUP pass interpolates the point again.
                        int point = (int)this.PopOperand();
                        if (this.IsAddressable(this.zonePointer0, point))
                        {
                            TrueTypeHinting.PointSet zone = this.Zone(this.zonePointer0);
                            zone.TouchedX[point] = false;
                            zone.TouchedY[point] = false;
                        }
                        break;
                    }

                    // LOOPCALL
                    case 0x2A:
                    {
                        // The function number is on top, with the repeat count beneath it. A count
                        // of zero or less calls nothing, but an unknown function number fails even
                        // then.
                        int identifier = (int)this.PopOperand();
                        int count = (int)this.PopOperand();
                        if (!this.functions.TryGetValue(identifier, out byte[]? body))
                            return new ExecutionResult(false, $"LOOPCALL to undefined function {identifier}");

                        for (int i = 0; i < count; i++)
                        {
                            // Depth is raised for each repetition and lowered after it, so the
                            // limit of 16 bounds nesting, not the number of repetitions. A nested
                            // failure is returned as it is, so its message reaches Hint unchanged.
                            if (++this.callDepth > MaximumCallDepth)
                            {
                                this.callDepth--;
                                return new ExecutionResult(false, "LOOPCALL nesting too deep");
                            }
                            ExecutionResult called = this.Execute(body);
                            this.callDepth--;
                            if (!called.Succeeded)
                                return called;
                        }
                        break;
                    }

                    // CALL
                    case 0x2B:
                    {
                        int identifier = (int)this.PopOperand();
                        if (!this.functions.TryGetValue(identifier, out byte[]? body))
                            return new ExecutionResult(false, $"CALL to undefined function {identifier}");

                        // The depth is raised before the limit check, so a failing attempt is
                        // undone to keep callDepth balanced. Each body runs in a fresh Execute
                        // with its own index. It shares the stack, storage, zones and instruction
                        // count with the caller.
                        if (++this.callDepth > MaximumCallDepth)
                        {
                            this.callDepth--;
                            return new ExecutionResult(false, "CALL nesting too deep");
                        }
                        ExecutionResult called = this.Execute(body);
                        this.callDepth--;
                        if (!called.Succeeded)
                            return called;
                        break;
                    }

                    // FDEF: store the body up to the matching ENDF.
                    case 0x2C:
                    {
                        // FDEF scans its body instead of running it. It steps over instructions
                        // using OpcodeOperation, so push data that happens to equal the ENDF byte
                        // is not mistaken for an ENDF.
                        int identifier = (int)this.PopOperand();
                        int start = index;
                        // depth counts nested FDEF bytes, so an inner definition's ENDF does not
                        // end the outer one. The loop breaks with index on the matching ENDF.
                        int depth = 1;
                        while (index < program.Length && depth > 0)
                        {
                            byte current = program[index];
                            if (current == 0x2D)
                            {
                                depth--;
                                if (depth == 0)
                                    break;
                                index++;
                            }
                            else if (current == 0x2C)
                            {
                                depth++;
                                index++;
                            }
                            else
                            {
                                index += 1 + OpcodeOperation(program, index);
                            }
                        }
                        // Reaching the end means no ENDF was found. This includes the case where
                        // push data claims more bytes than remain.
                        if (index >= program.Length)
                            return new ExecutionResult(false, "FDEF without matching ENDF");

                        // The stored body excludes both FDEF and ENDF, so a CALL runs it until the
                        // bytes run out. A later FDEF with the same number replaces the earlier
                        // body. index then steps past the ENDF.
                        this.functions[identifier] = program[start..index];
                        index++;
                        break;
                    }

                    // ENDF
                    case 0x2D: return new ExecutionResult(true, null);

                    // MDAP, IUP, SHP, SHC, SHZ, SHPIX, ALIGNRP, MIAP
                    case 0x2E: this.MoveDirectAbsolute(false); break;
                    case 0x2F: this.MoveDirectAbsolute(true); break;
                    // IUP at 0x30 works on Y and at 0x31 on X. For SHP, SHC and SHZ the even
                    // opcode passes true, which selects reference point 2.
                    case 0x30: this.InterpolateUntouched(false); break;
                    case 0x31: this.InterpolateUntouched(true); break;
                    case 0x32: this.ShiftPoints(true); break;
                    case 0x33: this.ShiftPoints(false); break;
                    case 0x34: this.ShiftContour(true); break;
                    case 0x35: this.ShiftContour(false); break;
                    case 0x36: this.ShiftZone(true); break;
                    case 0x37: this.ShiftZone(false); break;
                    case 0x38: this.ShiftByPixels(); break;
                    case 0x3C: this.AlignToReference(); break;
                    case 0x3E: this.MoveIndirectAbsolute(false); break;
                    case 0x3F: this.MoveIndirectAbsolute(true); break;

                    // NPUSHB / NPUSHW: push constants onto the interpreter stack.
                    case 0x40:
                    {
                        // NPUSHB reads its count from the next byte and then pushes that many
                        // unsigned bytes, so each value lies between 0 and 255.
                        byte n = program[index++];
                        for (int i = 0; i < n; i++)
                            this.stack.Add(program[index++]);
                        break;
                    }
                    case 0x41:
                    {
                        byte n = program[index++];
                        for (int i = 0; i < n; i++)
                        {
                            // Each word is big-endian, and the short cast sign-extends it: bytes
                            // 0xFF, 0xFE push -2, and bytes 0x01, 0x00 push 256.
                            this.stack.Add((short)((program[index] << 8) | program[index + 1]));
                            index += 2;
                        }
                        break;
                    }

                    // WS / RS
                    case 0x42:
                    {
                        // The value is on top and the location beneath it. Any location is
                        // accepted, and RS of a location never written pushes 0.
                        long value = this.PopOperand();
                        int location = (int)this.PopOperand();
                        this.storage[location] = value;
                        break;
                    }
                    case 0x43:
                    {
                        int location = (int)this.PopOperand();
                        this.stack.Add(this.storage.TryGetValue(location, out long value) ? value : 0L);
                        break;
                    }

                    // WCVTP / RCVT
                    case 0x44:
                    {
                        // The control value table grows to cover the location first, so WCVTP can
                        // add entries past the end of the font's table. New entries between the
                        // old end and the written one read as 0.
                        long value = this.PopOperand();
                        int location = (int)this.PopOperand();
                        this.CVT(location);
                        this.controlValues[location] = value;
                        break;
                    }
                    case 0x45:
                    {
                        int location = (int)this.PopOperand();
                        // Math.Round rounds halves to even by default, so a stored control value
                        // of 2.5 pushes 2 and one of 3.5 pushes 4. Locations out of range push 0.
                        this.stack.Add((long)Math.Round(location >= 0 && location < this.controlValues.Length ? this.controlValues[location] : 0.0));
                        break;
                    }

                    // GC
                    case 0x46: case 0x47:
                    {
                        // 0x46 measures the current position and 0x47 the original one. Each is
                        // projected onto the shared vector and rounded to a whole number. A point
                        // that cannot be addressed pushes 0.
                        int point = (int)this.PopOperand();
                        this.stack.Add(this.IsAddressable(this.zonePointer2, point)
                            ? (long)Math.Round(opcode == 0x46 ? this.ProjectCurrent(this.zonePointer2, point) : this.ProjectOriginal(this.zonePointer2, point))
                            : 0L);
                        break;
                    }

                    // SCFS
                    case 0x48:
                    {
                        // The coordinate is on top and the point beneath it. MoveTo shifts the
                        // point along the vector until its projection equals that value: with the
                        // X axis as the vector, a point at x 3 given 7 moves to x 7.
                        double value = this.PopOperand();
                        int point = (int)this.PopOperand();
                        if (this.IsAddressable(this.zonePointer2, point))
                        {
                            this.MoveTo(this.zonePointer2, point, value);
                            this.Touch(this.zonePointer2, point);
                        }
                        break;
                    }

                    // MD
                    case 0x49: case 0x4A:
                    {
                        // The result is the first popped point, in zone pointer 1, minus the
                        // second, in zone pointer 0. 0x49 compares current positions and 0x4A
                        // original ones. A point that cannot be addressed makes the result 0.
                        int first = (int)this.PopOperand();
                        int second = (int)this.PopOperand();
                        double distance = this.IsAddressable(this.zonePointer1, first) && this.IsAddressable(this.zonePointer0, second)
                            ? opcode == 0x49
                                ? this.ProjectCurrent(this.zonePointer1, first) - this.ProjectCurrent(this.zonePointer0, second)
                                : this.ProjectOriginal(this.zonePointer1, first) - this.ProjectOriginal(this.zonePointer0, second)
                            : 0.0;
                        this.stack.Add((long)Math.Round(distance));
                        break;
                    }

                    // MPPEM / MPS
                    case 0x4B: case 0x4C: this.stack.Add(this.ppem); break;

                    // FLIPON / FLIPOFF
                    case 0x4D: break;
                    case 0x4E: break;

                    // DEBUG
                    case 0x4F: this.PopOperand(); break;

                    // LT, LTEQ, GT, GTEQ, EQ, NEQ
                    case 0x50: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(left < right ? 1L : 0L); break; }
                    // As in LT, the right operand is popped first, so it is the value pushed last.
                    // Pushing 3 and then 5 and running LTEQ pushes 1.
                    case 0x51: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(left <= right ? 1L : 0L); break; }
                    case 0x52: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(left > right ? 1L : 0L); break; }
                    case 0x53: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(left >= right ? 1L : 0L); break; }
                    case 0x54: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(left == right ? 1L : 0L); break; }
                    case 0x55: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(left != right ? 1L : 0L); break; }

                    // ODD / EVEN
                    case 0x56:
                    {
                        // ODD and EVEN round the value with the current round state before testing
                        // parity. Math.Abs matters because C# remainders take the sign of the
                        // dividend, so -3 % 2 is -1. Under ROFF, a value of 3 is odd.
                        long value = this.PopOperand();
                        long rounded = (long)Math.Round(this.Round(value));
                        this.stack.Add(Math.Abs(rounded % 2L) == 1L ? 1L : 0L);
                        break;
                    }
                    case 0x57:
                    {
                        long value = this.PopOperand();
                        long rounded = (long)Math.Round(this.Round(value));
                        this.stack.Add(Math.Abs(rounded % 2L) == 0L ? 1L : 0L);
                        break;
                    }

                    // IF / EIF
                    case 0x58:
                    {
                        // A zero condition jumps to just after the matching ELSE, so the else
                        // branch runs, or past the EIF when there is no ELSE. A nonzero condition
                        // runs the true branch, whose ELSE later skips the rest. EIF itself does
                        // nothing.
                        if (this.PopOperand() == 0 && !SkipOffset(program, ref index, true))
                            return new ExecutionResult(false, "IF without matching ELSE or EIF");
                        break;
                    }
                    case 0x59: break;

                    // AND / OR / NOT
                    case 0x5A:
                    {
                        // AND and OR treat any nonzero entry as true and push only 1 or 0.
                        long right = this.PopOperand(), left = this.PopOperand();
                        this.stack.Add((left == 0 || right == 0) ? 0L : 1L);
                        break;
                    }
                    case 0x5B:
                    {
                        long right = this.PopOperand(), left = this.PopOperand();
                        this.stack.Add((left == 0 && right == 0) ? 0L : 1L);
                        break;
                    }
                    case 0x5C:
                    {
                        long argument = this.PopOperand();
                        this.stack.Add(argument == 0 ? 1L : 0L);
                        break;
                    }

                    // DELTAP1
                    case 0x5D: this.DeltaPoints(0); break;

                    // SDB / SDS
                    case 0x5E: this.deltaBase = (int)this.PopOperand(); break;
                    case 0x5F: this.deltaShiftExponent = (int)this.PopOperand(); break;

                    // ADD, SUB, DIV, MUL, ABS, NEG
                    case 0x60: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(left + right); break; }
                    case 0x61: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(left - right); break; }
                    case 0x62:
                    {
                        // The divisor is on top. Integer division truncates toward zero, so 7 / 2
                        // pushes 3 and -7 / 2 pushes -3. A zero divisor stops the program.
                        long divisor = this.PopOperand(), dividend = this.PopOperand();
                        if (divisor == 0)
                            return new ExecutionResult(false, "division by zero");

                        this.stack.Add(dividend / divisor);
                        break;
                    }
                    case 0x63: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(left * right); break; }
                    case 0x64: this.stack.Add(Math.Abs(this.PopOperand())); break;
                    case 0x65: this.stack.Add(-this.PopOperand()); break;

                    // FLOOR / CEILING: stack values are already whole numbers.
                    case 0x66: break;
                    case 0x67: break;

                    // ROUND
                    case 0x68: case 0x69: case 0x6A: case 0x6B:
                    {
                        // All four ROUND variants use only the current round state. Under RTHG, 2
                        // becomes 2.5, which Math.Round turns back into 2.
                        double argument = this.PopOperand();
                        this.stack.Add((long)Math.Round(this.Round(argument)));
                        break;
                    }

                    // NROUND
                    case 0x6C: break;
                    case 0x6D: break;
                    case 0x6E: break;
                    case 0x6F: break;

                    // DELTAP2, DELTAP3, DELTAC1, DELTAC2, DELTAC3
                    case 0x71: this.DeltaPoints(16); break;
                    case 0x72: this.DeltaPoints(32); break;
                    case 0x73: this.DeltaControlValues(0); break;
                    case 0x74: this.DeltaControlValues(16); break;
                    case 0x75: this.DeltaControlValues(32); break;

                    // JROT / JROF
                    case 0x78:
                    {
                        // The condition is on top and the offset beneath it. When the jump is
                        // taken, the offset is relative to the jump byte, as in JMPR.
                        long condition = this.PopOperand();
                        int offset = (int)this.PopOperand();
                        if (condition != 0)
                        {
                            index += offset - 1;
                            if (index < 0)
                                return new ExecutionResult(false, "JROT jump before start of program");
                        }
                        break;
                    }
                    case 0x79:
                    {
                        long condition = this.PopOperand();
                        int offset = (int)this.PopOperand();
                        if (condition == 0)
                        {
                            index += offset - 1;
                            if (index < 0)
                                return new ExecutionResult(false, "JROF jump before start of program");
                        }
                        break;
                    }

                    // SCANCTRL
                    case 0x85: this.PopOperand(); break;

                    // GETINFO: no engine information is reported.
                    case 0x88: this.PopOperand(); this.stack.Add(0L); break;

                    // ROLL
                    case 0x8A:
                    {
                        if (this.stack.Count < 3)
                            return new ExecutionResult(false, "ROLL needs three stack entries");
                        // ROLL moves the third entry to the top: [a, b, c], with c on top, becomes
                        // [b, c, a]. The count check comes first because PopOperand would
                        // otherwise roll in zeros.
                        long first = this.PopOperand(), second = this.PopOperand(), third = this.PopOperand();
                        this.stack.Add(second);
                        this.stack.Add(first);
                        this.stack.Add(third);
                        break;
                    }

                    // MAX / MIN
                    case 0x8B: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(Math.Max(left, right)); break; }
                    case 0x8C: { long right = this.PopOperand(), left = this.PopOperand(); this.stack.Add(Math.Min(left, right)); break; }

                    // SCANTYPE / INSTCTRL
                    case 0x8D: this.PopOperand(); break;
                    case 0x8E: this.PopOperand(); this.PopOperand(); break;

                    default:
                        // PUSHB[n] and PUSHW[n] store one less than their count in the low three
                        // bits, so 0xB0 pushes one byte and 0xB7 pushes eight. The data bytes
                        // follow the opcode directly.
                        if (opcode >= 0xB0 && opcode <= 0xB7)
                        {
                            // PUSHB[n]
                            for (int i = opcode - 0xB0 + 1; i > 0; i--)
                                this.stack.Add(program[index++]);
                        }
                        else if (opcode >= 0xB8 && opcode <= 0xBF)
                        {
                            // PUSHW[n]
                            for (int i = opcode - 0xB8 + 1; i > 0; i--)
                            {
                                this.stack.Add((short)((program[index] << 8) | program[index + 1]));
                                index += 2;
                            }
                        }
                        else if (opcode >= 0xC0 && opcode <= 0xDF)
                        {
                            // MDRP
                            int data = opcode - 0xC0;
                            // The flags come from the offset from 0xC0: bit 16 sets reference
                            // point 0, bit 8 keeps the minimum distance and bit 4 rounds. For
                            // example, 0xD5 gives 21, so it rounds and sets reference point 0 but
                            // does not keep the minimum.
                            this.MoveDirectRelative((data & 16) != 0, (data & 8) != 0, (data & 4) != 0);
                        }
                        else if (opcode >= 0xE0)
                        {
                            // MIRP
                            int data = opcode - 0xE0;
                            // Every byte from 0xE0 up is MIRP, decoded with the same flag layout
                            // as MDRP. A byte matched nowhere, such as 0x90, fails as undefined.
                            this.MoveIndirectRelative((data & 16) != 0, (data & 8) != 0, (data & 4) != 0);
                        }
                        else
                        {
                            return new ExecutionResult(false, $"undefined opcode 0x{opcode:X2}");
                        }
                        break;
                }
            }
            // Running off the end of the bytes counts as success. This is how called bodies, which
            // are stored without their ENDF, return normally.
            return new ExecutionResult(true, null);
        }

        /// <summary>
        /// Advances the instruction pointer past an <c>IF</c> or <c>ELSE</c> branch, tracking
        /// nesting on the way.
        /// </summary>
        /// <param name="program">The program being scanned.</param>
        /// <param name="index">The instruction pointer, moved to the instruction after the terminator.</param>
        /// <param name="jump">Whether to stop at the first <c>ELSE</c> rather than only at <c>EIF</c>.</param>
        /// <returns>True when a matching terminator was found before the program ended.</returns>
        private static bool SkipOffset(byte[] program, ref int index, bool jump)
        {
            // nested counts the IF bytes met while skipping, so their ELSE and EIF are not
            // mistaken for the ones that end this branch. On success, index ends just past the
            // terminator.
            int nested = 0;
            while (index < program.Length)
            {
                byte opcode = program[index];
                if (opcode == 0x58)
                {
                    nested++;
                    index++;
                }
                else if (opcode == 0x59)
                {
                    if (nested == 0)
                    {
                        index++;
                        return true;
                    }
                    nested--;
                    index++;
                }
                else if (opcode == 0x1B && nested == 0 && jump)
                {
                    index++;
                    return true;
                }
                else
                {
                    // Other instructions are skipped whole, with their inline push data, so a data
                    // byte equal to an IF, ELSE or EIF opcode cannot change the nesting count.
                    index += 1 + OpcodeOperation(program, index);
                }
            }
            return false;
        }

        /// <summary>
        /// Returns how many operand bytes an instruction consumes beyond its opcode, so the scanner
        /// can walk past instructions that carry constant data.
        /// </summary>
        private static int OpcodeOperation(byte[] program, int index)
        {
            byte opcode = program[index];
            if (opcode == 0x40 || opcode == 0x41)
            {
                // When the count byte itself is missing, the rest of the program is reported as
                // operands, so the scanner steps past the end and stops.
                if (index + 1 >= program.Length)
                    return program.Length - index;
                byte count = program[index + 1];
                // The added one is the count byte itself. NPUSHB with a count of 3 takes 4 operand
                // bytes, and NPUSHW with a count of 3 takes 7.
                return 1 + (opcode == 0x40 ? count : 2 * count);
            }
            if (opcode >= 0xB0 && opcode <= 0xB7)
                return opcode - 0xB0 + 1;
            if (opcode >= 0xB8 && opcode <= 0xBF)
                return 2 * (opcode - 0xB8 + 1);
            return 0;
        }

        /// <summary>Grows the control value table to cover an index the program writes.</summary>
        private void CVT(int index)
        {
            // Growing fills new entries with 0. Locations below the current length keep their
            // values.
            if (index >= this.controlValues.Length)
                Array.Resize(ref this.controlValues, index + 1);
        }

        /// <summary>Pops one operand, yielding zero when a malformed program has emptied the stack.</summary>
        private long PopOperand()
        {
            // Underflow is tolerated: a program with too few operands reads zeros instead of
            // failing. A missing point operand therefore addresses point 0.
            if (this.stack.Count == 0)
                return 0L;

            long value = this.stack[this.stack.Count - 1];
            this.stack.RemoveAt(this.stack.Count - 1);
            return value;
        }

        /// <summary>Rounds a distance according to the current round state.</summary>
        /// <param name="value">The raw distance along the projection vector.</param>
        private double Round(double value)
        {
            switch (this.roundState)
            {
                case 1:
                    // Down and up rounding work on the magnitude and then restore the sign, so
                    // they round toward and away from zero. Under RDTG, -2.7 becomes -2; under
                    // RUTG, 2.1 becomes 3.
                    return Math.Sign(value) * Math.Floor(Math.Abs(value));
                case 2:
                    return Math.Sign(value) * Math.Ceiling(Math.Abs(value));
                case 3:
                    return value;
                default:
                    // Grid rounding also works on the magnitude, so rounding is symmetric about
                    // zero: with period 1 and threshold 0.5, -2.6 becomes -3.
                    double sign = value < 0.0 ? -1.0 : 1.0;
                    double magnitude = Math.Abs(value);
                    // A period at or near zero would make the division below meaningless, so the
                    // value passes through unrounded.
                    if (this.roundPeriod <= 1e-9)
                        return value;

                    // The magnitude is shifted by the threshold minus the phase and floored to a
                    // multiple of the period, and then the phase is added back. With period 1,
                    // phase 0.5 and threshold 0.5, 2.4 gives floor(2.4) = 2, which becomes 2.5.
                    double rounded = Math.Floor((magnitude + this.roundThreshold - this.roundPhase) / this.roundPeriod) * this.roundPeriod;
                    // A negative threshold can floor a small magnitude below zero. For example, an
                    // SROUND threshold of -3/8 sends 0.1 to floor(-0.275) = -1, which is lifted to
                    // 0 so the sign never flips.
                    if (rounded < 0.0)
                        rounded = 0.0;

                    rounded += this.roundPhase;
                    return sign * rounded;
            }
        }

        /// <summary>Sets period, phase and threshold of grid rounding from an <c>SROUND</c> selector.</summary>
        private void SetSuperRound(byte selector, double gridPeriod)
        {
            // Bits 7 and 6 choose a period of half, one or two base periods. The pattern 0xC0
            // falls back to one base period.
            double period = (selector & 0xC0) switch
            {
                0x00 => gridPeriod / 2.0,
                0x40 => gridPeriod,
                0x80 => gridPeriod * 2.0,
                _ => gridPeriod,
            };
            // Bits 5 and 4 choose a phase of 0, a quarter, a half or three quarters of the period.
            double phase = (selector & 0x30) switch
            {
                0x00 => 0.0,
                0x10 => period / 4.0,
                0x20 => period / 2.0,
                _ => period * 3.0 / 4.0,
            };
            int threshold = selector & 0x0F;
            this.roundPeriod = period;
            this.roundPhase = phase;
            // A threshold code of 0 means the period minus 1/64. Any other code gives (code − 4)
            // eighths of the period, so code 8 gives 0.5 at period 1 and codes 1 to 3 give
            // negative thresholds. Selector 0x48 therefore matches RTG exactly.
            this.roundThreshold = threshold == 0 ? period - 1 / 64.0 : (threshold - 4) * period / 8.0;
            // SROUND also switches back to grid rounding, so it cancels an earlier RDTG, RUTG or
            // ROFF.
            this.roundState = 0;
        }

        /// <summary>Points the shared vector along the given direction; a zero direction leaves it unchanged.</summary>
        private void SetVector(double dx, double dy)
        {
            // Normalizing keeps the vector at unit length. MoveTo relies on this, so that moving
            // by an offset along the vector changes the projection by exactly that offset.
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-9)
                return;

            this.vectorX = dx / length;
            this.vectorY = dy / length;
        }

        /// <summary>Returns the glyph zone for any nonzero zone number and the twilight zone for 0.</summary>
        private TrueTypeHinting.PointSet Zone(int zone)
        {
            // Callers pass only zone pointers, which SZP and SZPS limit to 0 or 1.
            return zone != 0 ? this.glyphZone : this.twilightZone;
        }

        /// <summary>Whether a point exists in a zone; twilight points are created on demand.</summary>
        private bool IsAddressable(int zone, int point)
        {
            if (zone == 0)
            {
                if (point < 0)
                    return false;

                // Any non-negative twilight index is accepted and extends the zone up to it, so
                // even a read such as GC or MD can grow the twilight zone.
                this.twilightZone.EnsureCapacity(point);
                return true;
            }
            // The number of glyph-zone points, phantom points included, is fixed and never grows.
            return point >= 0 && point < this.glyphZone.OriginalX.Length;
        }

        /// <summary>Dot product of a coordinate pair with a vector.</summary>
        private static double Dot(double x, double y, double vectorX, double vectorY)
        {
            return x * vectorX + y * vectorY;
        }

        /// <summary>Projects a point's original position onto the vector.</summary>
        private double ProjectOriginal(int zone, int point)
        {
            TrueTypeHinting.PointSet points = this.Zone(zone);
            return Dot(points.OriginalX[point], points.OriginalY[point], this.vectorX, this.vectorY);
        }

        /// <summary>Projects a point's current position onto the vector.</summary>
        private double ProjectCurrent(int zone, int point)
        {
            TrueTypeHinting.PointSet points = this.Zone(zone);
            return Dot(points.CurrentX[point], points.CurrentY[point], this.vectorX, this.vectorY);
        }

        /// <summary>Moves a point's current position along the vector so its projection equals the target.</summary>
        private void MoveTo(int zone, int point, double target)
        {
            TrueTypeHinting.PointSet points = this.Zone(zone);
            // The vector has unit length, so adding the offset times the vector changes the
            // projection by exactly the offset. With vector (0.6, 0.8), a point at (0, 0) and a
            // target of 5, the point moves to (3, 4), whose projection is 5.
            double offset = target - this.ProjectCurrent(zone, point);
            points.CurrentX[point] += offset * this.vectorX;
            points.CurrentY[point] += offset * this.vectorY;
        }

        /// <summary>Moves a point's original position along the vector so its projection equals the target.</summary>
        private void MoveOriginalTo(int zone, int point, double target)
        {
            TrueTypeHinting.PointSet points = this.Zone(zone);
            // This is only used by MIAP in the twilight zone.
            double offset = target - Dot(points.OriginalX[point], points.OriginalY[point], this.vectorX, this.vectorY);
            points.OriginalX[point] += offset * this.vectorX;
            points.OriginalY[point] += offset * this.vectorY;
        }

        /// <summary>Marks a point touched on each axis the vector has a component along.</summary>
        private void Touch(int zone, int point)
        {
            TrueTypeHinting.PointSet points = this.Zone(zone);
            // A diagonal vector marks both axes, so both IUP passes then treat the point as fixed.
            // Components within 1e-9 of zero count as zero.
            if (Math.Abs(this.vectorX) > 1e-9)
                points.TouchedX[point] = true;
            if (Math.Abs(this.vectorY) > 1e-9)
                points.TouchedY[point] = true;
        }

        /// <summary>MDAP: touches a point, optionally rounding it, and makes it reference points 0 and 1.</summary>
        private void MoveDirectAbsolute(bool round)
        {
            int point = (int)this.PopOperand();
            if (!this.IsAddressable(this.zonePointer0, point))
                return;

            // Reference points 0 and 1 are set even when round is false, so a later MDRP or MIRP
            // measures from this point.
            this.referencePoint0 = this.referencePoint1 = point;
            // With rounding, the point's projection snaps to the current round state, for example
            // from 3.4 to 3 under RTG. Without rounding, the point stays in place but is still
            // touched.
            if (round)
                this.MoveTo(this.zonePointer0, point, this.Round(this.ProjectCurrent(this.zonePointer0, point)));
            this.Touch(this.zonePointer0, point);
        }

        /// <summary>MIAP: moves a point to a control value, optionally rounded.</summary>
        private void MoveIndirectAbsolute(bool round)
        {
            // The control value index is on top, with the point beneath it. A missing control
            // value counts as 0.
            int cvtIndex = (int)this.PopOperand();
            int point = (int)this.PopOperand();
            if (!this.IsAddressable(this.zonePointer0, point))
                return;

            // The control value is used as an absolute position along the vector, not as a
            // distance from another point.
            double distance = cvtIndex >= 0 && cvtIndex < this.controlValues.Length ? this.controlValues[cvtIndex] : 0.0;
            double target = round ? this.Round(distance) : distance;
            // New twilight points sit at (0, 0) in both the original and current arrays. Moving
            // the original position as well lets MDRP and MIRP measure from where MIAP placed the
            // point.
            if (this.zonePointer0 == 0)
                this.MoveOriginalTo(0, point, target);
            this.MoveTo(this.zonePointer0, point, target);
            this.referencePoint0 = this.referencePoint1 = point;
            this.Touch(this.zonePointer0, point);
        }

        /// <summary>SHP: shifts looped points by the displacement of a reference point.</summary>
        private void ShiftPoints(bool useReferencePoint2)
        {
            // The shift is how far the reference point has already moved along the vector from its
            // original position. If the reference cannot be addressed, the points are still
            // touched but do not move.
            int reference = useReferencePoint2 ? this.referencePoint2 : this.referencePoint1;
            int zone = useReferencePoint2 ? this.zonePointer2 : this.zonePointer1;
            double distance = this.IsAddressable(zone, reference) ? this.ProjectCurrent(zone, reference) - this.ProjectOriginal(zone, reference) : 0.0;
            // The loop count is read once and reset to 1 before the work starts, so SLOOP affects
            // only this instruction. Each repetition pops one point: SLOOP 3 followed by SHP pops
            // three points.
            int count = this.loop;
            this.loop = 1;
            for (int i = 0; i < count; i++)
            {
                int point = (int)this.PopOperand();
                if (this.IsAddressable(this.zonePointer2, point))
                {
                    this.MoveTo(this.zonePointer2, point, this.ProjectCurrent(this.zonePointer2, point) + distance);
                    this.Touch(this.zonePointer2, point);
                }
            }
        }

        /// <summary>SHC: shifts one contour by the displacement of a reference point.</summary>
        private void ShiftContour(bool useReferencePoint2)
        {
            // The contour number is popped before the reference point is checked, so the operand
            // is used up even when nothing moves.
            int contour = (int)this.PopOperand();
            int reference = useReferencePoint2 ? this.referencePoint2 : this.referencePoint1;
            int zone = useReferencePoint2 ? this.zonePointer2 : this.zonePointer1;
            if (!this.IsAddressable(zone, reference))
                return;

            double distance = this.ProjectCurrent(zone, reference) - this.ProjectOriginal(zone, reference);
            if (this.zonePointer2 == 0)
            {
                this.ShiftZonePoints(0, distance, zone, reference);
                return;
            }

            // Contours are found by walking contourEnds, where contour n starts one past the end
            // of contour n − 1. With ends [3, 7], contour 1 covers points 4 to 7. A contour number
            // beyond the list, or an end out of range, moves nothing.
            int start = 0;
            int number = 0;
            foreach (int end in this.contourEnds)
            {
                if (number == contour && end >= start && end < this.glyphZone.OriginalX.Length)
                {
                    for (int point = start; point <= end; point++)
                    {
                        // The reference point has already moved, so it is skipped to avoid
                        // shifting it twice when it lies in this contour.
                        if (zone == 1 && point == reference)
                            continue;
                        this.MoveTo(1, point, this.ProjectCurrent(1, point) + distance);
                        this.Touch(1, point);
                    }
                    return;
                }
                start = end + 1;
                number++;
            }
        }

        /// <summary>SHZ: shifts a whole zone by the displacement of a reference point.</summary>
        private void ShiftZone(bool useReferencePoint2)
        {
            int reference = useReferencePoint2 ? this.referencePoint2 : this.referencePoint1;
            int zone = useReferencePoint2 ? this.zonePointer2 : this.zonePointer1;
            if (!this.IsAddressable(zone, reference))
                return;

            // The whole zone named by zone pointer 2 moves by the reference point's displacement,
            // which is measured in the reference point's own zone.
            double distance = this.ProjectCurrent(zone, reference) - this.ProjectOriginal(zone, reference);
            this.ShiftZonePoints(this.zonePointer2, distance, zone, reference);
        }

        /// <summary>Moves every point of a zone but the already moved reference point by a distance.</summary>
        private void ShiftZonePoints(int zone, double distance, int referenceZone, int reference)
        {
            TrueTypeHinting.PointSet points = this.Zone(zone);
            for (int point = 0; point < points.OriginalX.Length; point++)
            {
                // Only the reference point itself is skipped, and only when it lies in the zone
                // being shifted.
                if (zone == referenceZone && point == reference)
                    continue;
                this.MoveTo(zone, point, this.ProjectCurrent(zone, point) + distance);
                this.Touch(zone, point);
            }
        }

        /// <summary>SHPIX: shifts looped points by a distance from the stack.</summary>
        private void ShiftByPixels()
        {
            // The distance is popped before the looped points, so it sits above them on the stack.
            // Unlike SHP, the distance is a raw stack value rather than a measured displacement.
            double distance = this.PopOperand();
            int count = this.loop;
            this.loop = 1;
            for (int i = 0; i < count; i++)
            {
                int point = (int)this.PopOperand();
                if (this.IsAddressable(this.zonePointer2, point))
                {
                    this.MoveTo(this.zonePointer2, point, this.ProjectCurrent(this.zonePointer2, point) + distance);
                    this.Touch(this.zonePointer2, point);
                }
            }
        }

        /// <summary>ALIGNRP: moves looped points onto reference point 0.</summary>
        private void AlignToReference()
        {
            // If reference point 0 cannot be addressed, nothing moves, and the loop count is still
            // reset to 1.
            if (!this.IsAddressable(this.zonePointer0, this.referencePoint0))
            {
                this.loop = 1;
                return;
            }

            // The target is reference point 0's current projection. It is taken once before the
            // loop, so every looped point lands at the same position along the vector while
            // keeping its other component.
            double target = this.ProjectCurrent(this.zonePointer0, this.referencePoint0);
            int count = this.loop;
            this.loop = 1;
            for (int i = 0; i < count; i++)
            {
                int point = (int)this.PopOperand();
                if (this.IsAddressable(this.zonePointer2, point))
                {
                    this.MoveTo(this.zonePointer2, point, target);
                    this.Touch(this.zonePointer2, point);
                }
            }
        }

        /// <summary>ISECT: moves a point to the intersection of two lines.</summary>
        private void Intersect()
        {
            // Because of the pop order, the endpoints of the first line were pushed last. All five
            // points come from zone pointer 2, and if any of them cannot be addressed, nothing
            // changes.
            int lineAStart = (int)this.PopOperand();
            int lineAEnd = (int)this.PopOperand();
            int lineBStart = (int)this.PopOperand();
            int lineBEnd = (int)this.PopOperand();
            int point = (int)this.PopOperand();
            if (!this.IsAddressable(this.zonePointer2, lineAStart) || !this.IsAddressable(this.zonePointer2, lineAEnd)
                || !this.IsAddressable(this.zonePointer2, lineBStart) || !this.IsAddressable(this.zonePointer2, lineBEnd)
                || !this.IsAddressable(this.zonePointer2, point))
                return;

            TrueTypeHinting.PointSet zone = this.Zone(this.zonePointer2);
            double x1 = zone.CurrentX[lineAStart];
            double y1 = zone.CurrentY[lineAStart];
            double x2 = zone.CurrentX[lineAEnd];
            double y2 = zone.CurrentY[lineAEnd];
            double x3 = zone.CurrentX[lineBStart];
            double y3 = zone.CurrentY[lineBStart];
            double x4 = zone.CurrentX[lineBEnd];
            double y4 = zone.CurrentY[lineBEnd];
            // This is the 2D cross product of the two line directions. A value near zero means the
            // lines are parallel, and the point is left where it is.
            double denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
            if (Math.Abs(denominator) < 1e-9)
                return;

            // t is the position along line A. For A from (0, 0) to (2, 2) and B from (0, 2) to (2,
            // 0), the denominator is -8 and the numerator -4, which gives t = 0.5 and the point
            // (1, 1).
            double t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / denominator;
            zone.CurrentX[point] = x1 + t * (x2 - x1);
            zone.CurrentY[point] = y1 + t * (y2 - y1);
            // The point is placed directly rather than moved along the vector. It is touched on
            // both axes regardless of the vector.
            zone.TouchedX[point] = true;
            zone.TouchedY[point] = true;
        }

        /// <summary>MDRP: places a point at its original distance from reference point 0.</summary>
        private void MoveDirectRelative(bool setReference0, bool keepMinimum, bool round)
        {
            // The point in zone pointer 2 is moved, while reference point 0 is read from zone
            // pointer 0, so the two points may lie in different zones.
            int point = (int)this.PopOperand();
            if (!this.IsAddressable(this.zonePointer2, point) || !this.IsAddressable(this.zonePointer0, this.referencePoint0))
                return;

            // The distance is measured between original positions but applied from reference point
            // 0's current position. The unhinted spacing is therefore kept, relative to wherever
            // reference point 0 has moved.
            double original = this.ProjectOriginal(this.zonePointer2, point) - this.ProjectOriginal(this.zonePointer0, this.referencePoint0);
            double sign = original < 0.0 ? -1.0 : 1.0;
            double distance = Math.Abs(original);
            // The minimum is applied to the magnitude, before rounding, so the original direction
            // is kept: an original distance of -0.4 with a minimum of 1 places the point 1 unit on
            // the negative side of reference point 0.
            if (keepMinimum && distance < this.minimumDistance)
                distance = this.minimumDistance;
            if (round)
                distance = this.Round(distance);

            double target = this.ProjectCurrent(this.zonePointer0, this.referencePoint0) + sign * distance;
            this.MoveTo(this.zonePointer2, point, target);
            this.Touch(this.zonePointer2, point);
            // On every call, reference point 1 takes the old reference point 0 and reference point
            // 2 takes the moved point. Reference point 0 moves on only when the flag is set, so a
            // run of MDRP with the flag set measures each point from the one before it.
            this.referencePoint1 = this.referencePoint0;
            this.referencePoint2 = point;
            if (setReference0)
            {
                this.referencePoint0 = point;
            }
        }

        /// <summary>MIRP: places a point at a control value distance from reference point 0.</summary>
        private void MoveIndirectRelative(bool setReference0, bool keepMinimum, bool round)
        {
            // The control value index is on top, with the point beneath it.
            int cvtIndex = (int)this.PopOperand();
            int point = (int)this.PopOperand();
            if (!this.IsAddressable(this.zonePointer2, point) || !this.IsAddressable(this.zonePointer0, this.referencePoint0))
                return;

            // An index out of range reads 0. The cutoff check below then replaces that 0 with the
            // original distance whenever the two are more than the cutoff apart.
            double controlValue = cvtIndex >= 0 && cvtIndex < this.controlValues.Length ? this.controlValues[cvtIndex] : 0.0;
            double original = this.ProjectOriginal(this.zonePointer2, point) - this.ProjectOriginal(this.zonePointer0, this.referencePoint0);
            // When the control value and the original distance differ by more than the cutoff, the
            // original distance is used. With a cutoff of 17/16, a control value of 10 against an
            // original distance of 12 differs by 2 and is replaced by 12, while 11.5 would be
            // kept.
            if (Math.Abs(controlValue - original) > this.controlValueCutoff)
                controlValue = original;

            // The sign comes from the chosen value, so a negative control value places the point
            // on the other side of reference point 0.
            double sign = controlValue < 0.0 ? -1.0 : 1.0;
            double distance = Math.Abs(controlValue);
            if (keepMinimum && distance < this.minimumDistance)
                distance = this.minimumDistance;
            if (round)
                distance = this.Round(distance);

            double target = this.ProjectCurrent(this.zonePointer0, this.referencePoint0) + sign * distance;
            this.MoveTo(this.zonePointer2, point, target);
            this.Touch(this.zonePointer2, point);
            this.referencePoint1 = this.referencePoint0;
            this.referencePoint2 = point;
            if (setReference0)
            {
                this.referencePoint0 = point;
            }
        }

        /// <summary>DELTAP: moves points at the current ppem by pixel deltas.</summary>
        private void DeltaPoints(int rangeOffset)
        {
            // The pair count is on top. Each pair pops the point first and then the argument; the
            // argument's high four bits choose the ppem and its low four bits the step.
            int count = (int)this.PopOperand();
            for (int i = 0; i < count; i++)
            {
                int point = (int)this.PopOperand();
                int argument = (int)this.PopOperand();
                // The ppem that matches is deltaBase plus the range offset plus the argument's
                // high four bits. With base 9, DELTAP1 and argument 0x3F apply only at ppem 12,
                // while DELTAP2 would need 28. A ppem of 0 disables every delta, though the pairs
                // are still popped.
                if (this.ppem > 0 && this.deltaBase + rangeOffset + (argument >> 4) == this.ppem)
                {
                    // A point out of range is skipped after its pair has been popped, so the later
                    // pairs stay aligned on the stack.
                    double delta = this.DeltaStep(argument & 0x0F);
                    if (this.IsAddressable(this.zonePointer1, point))
                    {
                        this.MoveTo(this.zonePointer1, point, this.ProjectCurrent(this.zonePointer1, point) + delta);
                        this.Touch(this.zonePointer1, point);
                    }
                }
            }
        }

        /// <summary>DELTAC: adjusts control values at the current ppem by pixel deltas.</summary>
        private void DeltaControlValues(int rangeOffset)
        {
            int count = (int)this.PopOperand();
            for (int i = 0; i < count; i++)
            {
                int location = (int)this.PopOperand();
                int argument = (int)this.PopOperand();
                if (this.ppem > 0 && this.deltaBase + rangeOffset + (argument >> 4) == this.ppem)
                {
                    double delta = this.DeltaStep(argument & 0x0F);
                    // DELTAC grows the control value table the same way WCVTP does, so adjusting
                    // an index past the end creates the entry from 0.
                    this.CVT(location);
                    this.controlValues[location] += delta;
                }
            }
        }

        /// <summary>Converts a delta selector to a signed step scaled by the delta shift.</summary>
        private double DeltaStep(int selector)
        {
            // Selectors 0 to 7 map to -8 to -1 steps and selectors 8 to 15 to +1 to +8, skipping
            // zero. With the default shift of 3 each step is 1/8, so selector 15 gives 1.0 and
            // selector 7 gives -0.125.
            double divisor = 1 << this.deltaShiftExponent;
            if (selector >= 8)
                return (selector - 7) / divisor;
            return (selector - 8) / divisor;
        }

        /// <summary>IUP: interpolates untouched glyph points between touched ones on one axis.</summary>
        private void InterpolateUntouched(bool horizontal)
        {
            // The flag selects X when true, so IUP at 0x30 works on Y and at 0x31 on X. Only the
            // glyph zone is interpolated.
            double[] original = horizontal ? this.glyphZone.OriginalX : this.glyphZone.OriginalY;
            double[] current = horizontal ? this.glyphZone.CurrentX : this.glyphZone.CurrentY;
            bool[] touched = horizontal ? this.glyphZone.TouchedX : this.glyphZone.TouchedY;
            int start = 0;
            // Contours are walked as in SHC, each starting one past the previous end. An end that
            // is out of order or past the arrays skips that contour but still moves start on.
            foreach (int end in this.contourEnds)
            {
                if (end >= start && end < original.Length)
                    InterpolateContour(original, current, touched, start, end);
                start = end + 1;
            }
        }

        /// <summary>Interpolates the untouched points of one contour.</summary>
        private static void InterpolateContour(double[] original, double[] current, bool[] touched, int start, int end)
        {
            int count = end - start + 1;
            if (count <= 0)
                return;

            // The touched points are collected first, so points moved during this pass never act
            // as anchors within it. Interpolated points are not marked as touched.
            List<int> touchedPoints = new List<int>();
            for (int point = start; point <= end; point++)
            {
                if (touched[point])
                    touchedPoints.Add(point);
            }
            if (touchedPoints.Count == 0)
                return;

            // With one anchor the whole contour shifts by that anchor's displacement, since there
            // is nothing to interpolate between. A contour with no touched point is left as it is.
            if (touchedPoints.Count == 1)
            {
                int only = touchedPoints[0];
                double shift = current[only] - original[only];
                for (int point = start; point <= end; point++)
                {
                    if (point != only)
                        current[point] = original[point] + shift;
                }
                return;
            }

            // Each touched point is paired with the next one in contour order, and the last with
            // the first, so the stretch that wraps through the contour's start is covered too. Two
            // adjacent touched points produce no work.
            for (int i = 0; i < touchedPoints.Count; i++)
            {
                int first = touchedPoints[i];
                int second = touchedPoints[(i + 1) % touchedPoints.Count];
                InterpolateRange(original, current, first, second, start, end, count);
            }
        }

        /// <summary>Interpolates the points strictly between two touched points of a contour.</summary>
        private static void InterpolateRange(double[] original, double[] current, int first, int second, int start, int end, int count)
        {
            double originalFirst = original[first];
            double originalSecond = original[second];
            double currentFirst = current[first];
            double currentSecond = current[second];
            // low and high are the bounds of the two anchors' original coordinates. Each point
            // strictly between the anchors in contour order is placed according to where its
            // original coordinate falls relative to these bounds.
            double low = Math.Min(originalFirst, originalSecond);
            double high = Math.Max(originalFirst, originalSecond);
            for (int point = NextInContour(first, start, end); point != second; point = NextInContour(point, start, end))
            {
                // Equal original anchor coordinates would make the ratio divide by zero. Instead,
                // a point takes the first anchor's displacement if its coordinate is at or below
                // that value, and the second anchor's displacement otherwise.
                if (originalFirst == originalSecond)
                {
                    current[point] = original[point] + (original[point] <= originalFirst ? currentFirst - originalFirst : currentSecond - originalSecond);
                }
                else if (original[point] < low)
                {
                    // A point outside the range shifts with the anchor at the matching extreme.
                    // With anchors at 0, unmoved, and 10, moved to 12, a point at -3 stays at -3.
                    int anchor = originalFirst < originalSecond ? first : second;
                    current[point] = original[point] + (current[anchor] - original[anchor]);
                }
                else if (original[point] > high)
                {
                    // Above the range, the anchor with the larger original coordinate supplies the
                    // shift, so in the same example a point at 15 moves to 17.
                    int anchor = originalFirst > originalSecond ? first : second;
                    current[point] = original[point] + (current[anchor] - original[anchor]);
                }
                else
                {
                    // Inside the range, a point keeps its proportional place between the anchors'
                    // current positions. A point at 5, between anchors at 0 and 10 that moved to 0
                    // and 12, lands at 6.
                    double ratio = (original[point] - originalFirst) / (originalSecond - originalFirst);
                    current[point] = currentFirst + (currentSecond - currentFirst) * ratio;
                }
            }
        }

        /// <summary>Returns the next point of a contour, wrapping from its end to its start.</summary>
        private static int NextInContour(int point, int start, int end)
        {
            // Wrapping lets InterpolateRange walk from the last touched point, past the contour's
            // end and around to the first touched point.
            if (point != end)
                return point + 1;
            return start;
        }
    }
}
