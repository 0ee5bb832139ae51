/*
 * Decodes the glyph outlines of a CFF table with major version 1 so the writer can compare and
 * re-encode them. ReadGlyphs reads the header and then the Name, Top DICT, String and Global Subr
 * INDEXes, which sit one after another. It parses the first Top DICT to find the CharStrings INDEX
 * and the optional Private DICT with its local subroutines. It then runs a fresh
 * CharStringInterpreter over each charstring. The interpreter executes Type 2 operators, follows
 * subroutine calls and records each contour as absolute Move, Line, Curve and Close commands,
 * using positions within the one table array that the parser also reads.
 */
using Cff2Charstrings;
using Messages = Resources.Messages;

namespace AlnoTo.Fonts;

public static partial class Cff2Writer
{
/// <summary>
/// Stateless parsing helpers. ReadGlyphs throws InvalidDataException for a bad header, a missing
/// Top DICT or CharStrings entry, or a malformed INDEX.
/// </summary>
private static class GlyphOutlineReader
    {
        /// <summary>
        /// Returns one outline per CharStrings entry, in glyph order. The Name and String INDEXes
        /// are read only to learn where the next INDEX begins.
        /// </summary>
        public static IReadOnlyList<Cff2GlyphOutline> ReadGlyphs(byte[] table)
        {
            ReadOnlySpan<byte> bytes = table;
            // Byte 0 is the major version, and only 1 is accepted. Byte 2 is the header size, so
            // the Name INDEX starts after however many header bytes the table declares.
            if (bytes.Length < 4 || bytes[0] != 1)
            {
                throw new InvalidDataException(Messages.InvalidCffHeader());
            }

            int headerSize = bytes[2];
            int afterNames = ReadIndex(bytes, headerSize).End;
            var (topDicts, afterTopDicts) = ReadIndex(bytes, afterNames);
            if (topDicts.Count == 0)
            {
                throw new InvalidDataException(Messages.MissingTopDict());
            }
            int afterStrings = ReadIndex(bytes, afterTopDicts).End;
            List<(int Start, int Size)> globalSubrs = ReadIndex(bytes, afterStrings).Items;

            // Only the first Top DICT is used. Operator 17 carries the CharStrings offset,
            // measured from the start of the table.
            List<DictEntry> topDict = ParseDict(bytes.Slice(topDicts[0].Start, topDicts[0].Size));
            int charStringsOffset = FindOperand(topDict, 17, -1);
            if (charStringsOffset < 0)
            {
                throw new InvalidDataException(Messages.MissingCharStrings());
            }

            IReadOnlyList<(int Start, int Size)> localSubrs = Array.Empty<(int Start, int Size)>();
            (int Size, int Offset)? privateDict = FindOperandPair(topDict, 18);
            // Operator 18 carries the Private DICT size and then its offset. A missing entry or a
            // zero size leaves the local subroutine list empty.
            if (privateDict is { } privateRange && privateRange.Size > 0)
            {
                // Operator 19 in the Private DICT gives the local Subrs offset relative to the
                // Private DICT start, hence the addition below.
                int subrsOffset = FindOperand(ParseDict(bytes.Slice(privateRange.Offset, privateRange.Size)), 19, -1);
                if (subrsOffset >= 0)
                {
                    localSubrs = ReadIndex(bytes, privateRange.Offset + subrsOffset).Items;
                }
            }

            List<(int Start, int Size)> charStrings = ReadIndex(bytes, charStringsOffset).Items;
            var glyphs = new List<Cff2GlyphOutline>(charStrings.Count);
            foreach ((int start, int size) in charStrings)
            {
                // A new interpreter per glyph resets the current point, stem count, width flag and
                // contour state, so nothing carries over from the previous glyph.
                var interpreter = new CharStringInterpreter(table, globalSubrs, localSubrs);
                glyphs.Add(interpreter.Interpret(start, size));
            }
            return glyphs;
        }

        /// <summary>
        /// Splits DICT data into operator entries, each holding the operands pushed since the
        /// previous operator. Operands after the last operator are dropped, and a truncated number
        /// ends parsing while keeping the entries already found.
        /// </summary>
        private static List<DictEntry> ParseDict(ReadOnlySpan<byte> bytes)
        {
            var entries = new List<DictEntry>();
            var operands = new List<double>();
            int pos = 0;
            while (pos < bytes.Length)
            {
                byte b0 = bytes[pos];
                // Bytes 0 to 27 are operators. Byte 12 is an escape whose next byte completes a
                // two-byte operator, stored as the tuple (12, second byte) so it never equals a
                // one-byte key.
                if (b0 <= 27)
                {
                    object op = (int)b0;
                    pos++;
                    if (b0 == 12)
                    {
                        if (pos >= bytes.Length)
                        {
                            break;
                        }
                        op = (12, (int)bytes[pos]);
                        pos++;
                    }
                    // The operand list is copied because the same list is cleared and reused for
                    // the next operator.
                    entries.Add(new DictEntry(op, operands.ToList()));
                    operands.Clear();
                }
                else if (b0 == 28)
                {
                    if (pos + 3 > bytes.Length)
                    {
                        break;
                    }
                    // Operator byte 28 introduces a 16-bit big-endian value. The cast to short
                    // keeps the sign, so bytes FF FE give -2.
                    operands.Add((short)(bytes[pos + 1] << 8 | bytes[pos + 2]));
                    pos += 3;
                }
                else if (b0 == 29)
                {
                    if (pos + 5 > bytes.Length)
                    {
                        break;
                    }
                    // Byte 29 introduces a 32-bit big-endian signed integer in four bytes.
                    operands.Add(bytes[pos + 1] << 24 | bytes[pos + 2] << 16 | bytes[pos + 3] << 8 | bytes[pos + 4]);
                    pos += 5;
                }
                else if (b0 == 30)
                {
                    // Byte 30 starts a real number packed two nibbles per byte. Bytes are skipped
                    // up to and including one that holds the nibble 15 terminator, and 0 is pushed
                    // in the number's place so later operands keep their positions.
                    pos++;
                    while (pos < bytes.Length)
                    {
                        byte nibbles = bytes[pos];
                        pos++;
                        if ((nibbles & 15) == 15 || nibbles >> 4 == 15)
                        {
                            break;
                        }
                    }
                    operands.Add(0d);
                }
                else if (b0 >= 32 && b0 <= 246)
                {
                    // One-byte integers: 32 gives -107, 139 gives 0 and 246 gives 107.
                    operands.Add(b0 - 139);
                    pos++;
                }
                else if (b0 >= 247 && b0 <= 250)
                {
                    if (pos + 2 > bytes.Length)
                    {
                        break;
                    }
                    // Two-byte positive form covering 108 to 1131: bytes 247 0 give 108, and 250
                    // 255 give 3*256 + 255 + 108 = 1131.
                    operands.Add((b0 - 247) * 256 + bytes[pos + 1] + 108);
                    pos += 2;
                }
                else if (b0 >= 251 && b0 <= 254)
                {
                    if (pos + 2 > bytes.Length)
                    {
                        break;
                    }
                    // Two-byte negative form mirroring the positive one: 251 0 gives -108, and 254
                    // 255 gives -1131.
                    operands.Add(-(b0 - 251) * 256 - bytes[pos + 1] - 108);
                    pos += 2;
                }
                else
                {
                    // Bytes 31 and 255 match no DICT encoding here and are skipped one at a time.
                    pos++;
                }
            }
            return entries;
        }

        /// <summary>
        /// Returns the last operand of the first entry whose operator equals key, or fallback when
        /// no such entry has operands. The key must be boxed the way DictEntry stores operators: an
        /// int for a one-byte operator, or a (12, n) tuple for an escaped one.
        /// </summary>
        private static int FindOperand(List<DictEntry> entries, object key, int fallback)
        {
            foreach (DictEntry entry in entries)
            {
                if (entry.Operator.Equals(key) && entry.Operands.Count > 0)
                {
                    List<double> operands = entry.Operands;
                    return (int)operands[operands.Count - 1];
                }
            }
            return fallback;
        }

        /// <summary>
        /// Returns the first two operands of the first matching entry that has at least two, in
        /// (size, offset) order. Any extra operands are ignored.
        /// </summary>
        private static (int Size, int Offset)? FindOperandPair(List<DictEntry> entries, int key)
        {
            foreach (DictEntry entry in entries)
            {
                if (entry.Operator.Equals(key) && entry.Operands.Count >= 2)
                {
                    return ((int)entry.Operands[0], (int)entry.Operands[1]);
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a CFF INDEX at offset: a 16-bit count, a one-byte offset size, count + 1 offsets,
        /// then the data. Returns each item's absolute start and length, and the position just past
        /// the data where the next structure begins.
        /// </summary>
        private static (List<(int Start, int Size)> Items, int End) ReadIndex(ReadOnlySpan<byte> bytes, int offset)
        {
            if (offset + 2 > bytes.Length)
            {
                throw new InvalidDataException(Messages.IndexTruncated());
            }
            int count = Cff2Instancer.ReadUInt16(bytes, offset);
            offset += 2;
            var items = new List<(int Start, int Size)>(count);
            // An empty INDEX is only its two count bytes, with no offset size and no offsets.
            if (count == 0)
            {
                return (items, offset);
            }
            if (offset >= bytes.Length)
            {
                throw new InvalidDataException(Messages.IndexOffSizeMissing());
            }
            int offSize = bytes[offset];
            offset++;
            if (offSize < 1 || offSize > 4)
            {
                throw new InvalidDataException(Messages.InvalidOffSize());
            }

            var offsets = new int[count + 1];
            for (int i = 0; i <= count; i++)
            {
                if (offset + offSize > bytes.Length)
                {
                    throw new InvalidDataException(Messages.IndexOffsetsTruncated());
                }
                int value = 0;
                for (int k = 0; k < offSize; k++)
                {
                    // Offsets are big-endian and offSize bytes wide, so with offSize 3 the bytes
                    // 01 02 03 give 66051.
                    value = value << 8 | bytes[offset + k];
                }
                offsets[i] = value;
                offset += offSize;
            }

            // INDEX offsets are 1-based and counted from the byte before the data, so dataBase is
            // one less than the first data byte. Example: count 2, offSize 1 and offsets 1, 4, 6
            // give items (data, 3) and (data + 3, 2), and the INDEX ends at data + 5.
            int dataBase = offset - 1;
            for (int i = 0; i < count; i++)
            {
                int start = dataBase + offsets[i];
                int end = dataBase + offsets[i + 1];
                // Each offset must be at least 1, offsets may not decrease, and every item must
                // end inside the table. Zero-length items pass.
                if (offsets[i] < 1 || offsets[i + 1] < offsets[i] || end > bytes.Length)
                {
                    throw new InvalidDataException(Messages.InvalidIndexOffsets());
                }
                items.Add((start, end - start));
            }
            return (items, dataBase + offsets[count]);
        }

        /// <summary>
        /// Operator is an object so that one-byte and escaped operators share one list. Lookups
        /// compare the boxed values with Equals.
        /// </summary>
        private readonly record struct DictEntry(object Operator, List<double> Operands);

        /// <summary>
        /// Executes one glyph's Type 2 charstring, following subroutine calls, and turns its path
        /// operators into absolute outline commands. Hints are counted only so that hintmask bytes
        /// can be skipped; they produce no output.
        /// </summary>
        private sealed class CharStringInterpreter
        {
            private readonly byte[] _bytes;
            private readonly IReadOnlyList<(int Start, int Size)> _globalSubrs;
            private readonly IReadOnlyList<(int Start, int Size)> _localSubrs;
            /// <summary>
            /// Operand stack. Path and hint operators clear it after use, while subroutine calls
            /// only pop their index, so arguments can flow into and out of subroutines.
            /// </summary>
            private readonly List<double> _stack = new();
            private readonly List<Cff2PathCommand> _commands = new();
            /// <summary>
            /// _x and _y hold the current point in absolute units, and relative operands are added
            /// to them.
            /// </summary>
            private double _x;
            private double _y;
            /// <summary>
            /// Number of stem hints declared so far, which sets how many mask bytes follow each
            /// hintmask or cntrmask.
            /// </summary>
            private int _stemCount;
            /// <summary>
            /// Set once the first stem, moveto or endchar has had its chance to drop a leading
            /// advance-width operand, so later operators never strip an argument.
            /// </summary>
            private bool _widthParsed;
            /// <summary>
            /// True from a MoveTo until a Close is emitted, so that each contour is closed once.
            /// </summary>
            private bool _contourOpen;
            /// <summary>
            /// Set by endchar. It stops the current loop and every enclosing subroutine call.
            /// </summary>
            private bool _finished;

            public CharStringInterpreter(
                byte[] bytes,
                IReadOnlyList<(int Start, int Size)> globalSubrs,
                IReadOnlyList<(int Start, int Size)> localSubrs)
            {
                _bytes = bytes;
                _globalSubrs = globalSubrs;
                _localSubrs = localSubrs;
            }

            /// <summary>
            /// Runs the charstring from start, then closes a contour that is still open because the
            /// glyph ended without another moveto. The outline is built from the commands collected
            /// on this instance, so each instance serves one glyph.
            /// </summary>
            public Cff2GlyphOutline Interpret(int start, int size)
            {
                Exec(start, size, 0);
                CloseIfNeeded();
                return new Cff2GlyphOutline(_commands);
            }

            /// <summary>
            /// Interprets the bytes from start to start + size. depth counts the subroutine
            /// nesting; past 64 levels, or after endchar, the method returns without doing
            /// anything.
            /// </summary>
            private void Exec(int start, int size, int depth)
            {
                if (depth > 64 || _finished)
                {
                    return;
                }

                ReadOnlySpan<byte> bytes = _bytes;
                int pos = start;
                int end = start + size;
                while (pos < end && !_finished)
                {
                    byte op = bytes[pos];
                    // Bytes 32 and above, and byte 28, begin operands; every other byte below 32
                    // is an operator.
                    if (op >= 32 || op == 28)
                    {
                        pos = ReadNumber(bytes, pos);
                        continue;
                    }

                    pos++;
                    switch (op)
                    {
                        case 1:
                        case 3:
                        case 18:
                        case 23:
                            // hstem, vstem, hstemhm and vstemhm take pairs of values, so each pair
                            // adds one stem. The values are only counted, never drawn.
                            ParseWidthForStems();
                            _stemCount += _stack.Count / 2;
                            _stack.Clear();
                            break;
                        case 19:
                        case 20:
                            // hintmask and cntrmask may carry implicit vstem pairs on the stack,
                            // which are counted first. The mask bytes are then skipped at one bit
                            // per stem, rounded up, so 10 stems skip (10 + 7) / 8 = 2 bytes.
                            ParseWidthForStems();
                            _stemCount += _stack.Count / 2;
                            _stack.Clear();
                            pos += (_stemCount + 7) / 8;
                            break;
                        case 21:
                            // rmoveto takes two operands. A third operand on the first moveto is
                            // the advance width, which is removed before reading.
                            ParseWidth(2);
                            MoveTo(_x + Arg(0), _y + Arg(1));
                            _stack.Clear();
                            break;
                        case 22:
                            // hmoveto and vmoveto take one operand. Arg gives 0 for a missing
                            // operand instead of failing.
                            ParseWidth(1);
                            MoveTo(_x + Arg(0), _y);
                            _stack.Clear();
                            break;
                        case 4:
                            ParseWidth(1);
                            MoveTo(_x, _y + Arg(0));
                            _stack.Clear();
                            break;
                        case 5:
                            // rlineto: each pair of operands is one relative line, and an odd last
                            // value is ignored.
                            for (int i = 0; i + 1 < _stack.Count; i += 2)
                            {
                                LineTo(_x + _stack[i], _y + _stack[i + 1]);
                            }
                            _stack.Clear();
                            break;
                        case 6:
                            AlternatingLines(true);
                            break;
                        case 7:
                            AlternatingLines(false);
                            break;
                        case 8:
                            // rrcurveto: each group of six operands is one relative curve, and
                            // leftover values are dropped.
                            for (int i = 0; i + 5 < _stack.Count; i += 6)
                            {
                                CurveTo(_stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3], _stack[i + 4], _stack[i + 5]);
                            }
                            _stack.Clear();
                            break;
                        case 24:
                        {
                            // rcurveline: curves take six values each while at least two remain
                            // for the closing line. With 8 operands, one curve uses operands 0 to
                            // 5 and the line uses 6 and 7.
                            int i = 0;
                            for (; i + 5 < _stack.Count - 2; i += 6)
                            {
                                CurveTo(_stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3], _stack[i + 4], _stack[i + 5]);
                            }
                            LineTo(_x + _stack[i], _y + _stack[i + 1]);
                            _stack.Clear();
                            break;
                        }
                        case 25:
                        {
                            // rlinecurve: lines take two values each while six remain for the
                            // final curve. With 8 operands, one line uses operands 0 and 1 and the
                            // curve uses 2 to 7.
                            int i = 0;
                            for (; i + 1 < _stack.Count - 6; i += 2)
                            {
                                LineTo(_x + _stack[i], _y + _stack[i + 1]);
                            }
                            CurveTo(_stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3], _stack[i + 4], _stack[i + 5]);
                            _stack.Clear();
                            break;
                        }
                        case 26:
                            VvCurveTo();
                            break;
                        case 27:
                            HhCurveTo();
                            break;
                        case 30:
                            AlternatingCurves(true);
                            break;
                        case 31:
                            AlternatingCurves(false);
                            break;
                        case 10:
                            // callsubr and callgsubr pop a biased index from the stack and run the
                            // chosen subroutine one level deeper.
                            CallSubr(_localSubrs, depth);
                            break;
                        case 29:
                            CallSubr(_globalSubrs, depth);
                            break;
                        case 11:
                            // return leaves only this subroutine's loop; the caller's Exec
                            // continues after its call operator.
                            return;
                        case 14:
                            if (!_widthParsed)
                            {
                                _widthParsed = true;
                                int count = _stack.Count;
                                // endchar with 1 or 5 operands carries a leading width, which is
                                // removed. The remaining operands are left unused.
                                if (count == 1 || count == 5)
                                {
                                    _stack.RemoveAt(0);
                                }
                            }
                            // Setting _finished also unwinds every enclosing Exec, because each
                            // loop checks it.
                            _finished = true;
                            return;
                        case 12:
                            // Escape operator: the next byte selects the two-byte operator. An
                            // escape at the last byte is ignored.
                            if (pos < end)
                            {
                                Flex(bytes[pos]);
                                pos++;
                            }
                            break;
                        default:
                            // Any other one-byte operator is not executed and only clears the
                            // stack.
                            _stack.Clear();
                            break;
                    }
                }
            }

            /// <summary>
            /// Stem operators take pairs, so an odd operand count on the first of them means the
            /// first value is the advance width, which is dropped.
            /// </summary>
            private void ParseWidthForStems()
            {
                if (_widthParsed)
                {
                    return;
                }
                _widthParsed = true;
                if (_stack.Count % 2 == 1 && _stack.Count > 0)
                {
                    _stack.RemoveAt(0);
                }
            }

            /// <summary>
            /// Moveto operators take a fixed operand count. On the first one, any surplus operand
            /// is a leading width and is removed from the front.
            /// </summary>
            private void ParseWidth(int expectedArgs)
            {
                if (_widthParsed)
                {
                    return;
                }
                _widthParsed = true;
                if (_stack.Count > expectedArgs)
                {
                    _stack.RemoveAt(0);
                }
            }

            /// <summary>
            /// Draws the flex operators as two ordinary curves. With too few operands nothing is
            /// drawn, and the stack is cleared in every case.
            /// </summary>
            private void Flex(int op)
            {
                switch (op)
                {
                    // hflex takes seven operands. Both curves have flat ends, and the second
                    // curve's middle dy is the negated first, so the path ends at the starting y.
                    case 34:
                        if (_stack.Count >= 7)
                        {
                            CurveTo(_stack[0], 0d, _stack[1], _stack[2], _stack[3], 0d);
                            CurveTo(_stack[4], 0d, _stack[5], -_stack[2], _stack[6], 0d);
                        }
                        _stack.Clear();
                        return;
                    // hflex1 takes nine operands. The last dy is minus the sum of the earlier dy
                    // values, which again returns the path to the starting y.
                    case 36:
                        if (_stack.Count >= 9)
                        {
                            CurveTo(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], 0d);
                            CurveTo(_stack[5], 0d, _stack[6], _stack[7], _stack[8], -(_stack[1] + _stack[3] + _stack[7]));
                        }
                        _stack.Clear();
                        return;
                    // flex: the first twelve operands form two full relative curves, and a
                    // thirteenth operand, the flex depth, is ignored.
                    case 35:
                        if (_stack.Count >= 12)
                        {
                            CurveTo(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]);
                            CurveTo(_stack[6], _stack[7], _stack[8], _stack[9], _stack[10], _stack[11]);
                        }
                        _stack.Clear();
                        return;
                    // flex1 takes eleven operands. The sums of the first five dx and dy values
                    // decide the direction. If x moved more, the last operand is the final dx and
                    // y returns to its start; otherwise it is the final dy and x returns.
                    case 37:
                        if (_stack.Count >= 11)
                        {
                            double dx = _stack[0] + _stack[2] + _stack[4] + _stack[6] + _stack[8];
                            double dy = _stack[1] + _stack[3] + _stack[5] + _stack[7] + _stack[9];
                            CurveTo(_stack[0], _stack[1], _stack[2], _stack[3], _stack[4], _stack[5]);
                            if (Math.Abs(dx) > Math.Abs(dy))
                            {
                                CurveTo(_stack[6], _stack[7], _stack[8], _stack[9], _stack[10], -dy);
                            }
                            else
                            {
                                CurveTo(_stack[6], _stack[7], _stack[8], _stack[9], -dx, _stack[10]);
                            }
                        }
                        _stack.Clear();
                        return;
                    default:
                        _stack.Clear();
                        return;
                }
            }

            /// <summary>
            /// With an empty stack there is no index, so the call is skipped. An index that falls
            /// outside the list after biasing is also skipped, and execution continues.
            /// </summary>
            private void CallSubr(IReadOnlyList<(int Start, int Size)> subrs, int depth)
            {
                if (_stack.Count == 0)
                {
                    return;
                }
                int index = (int)_stack[_stack.Count - 1] + Bias(subrs.Count);
                _stack.RemoveAt(_stack.Count - 1);
                if (index >= 0 && index < subrs.Count)
                {
                    (int start, int size) = subrs[index];
                    Exec(start, size, depth + 1);
                }
            }

            /// <summary>
            /// Type 2 subroutine bias by list size: 107 below 1240 entries, 1131 below 33900,
            /// otherwise 32768. With 500 subroutines, operand -107 selects entry 0.
            /// </summary>
            private static int Bias(int count)
            {
                if (count >= 1240)
                {
                    if (count >= 33900)
                    {
                        return 32768;
                    }
                    return 1131;
                }
                return 107;
            }

            /// <summary>
            /// Handles hlineto when horizontalFirst is true and vlineto otherwise. Each operand is
            /// one line along the alternating axis, so hlineto 10 20 30 moves x by 10, then y by
            /// 20, then x by 30.
            /// </summary>
            private void AlternatingLines(bool horizontalFirst)
            {
                bool horizontal = horizontalFirst;
                for (int i = 0; i < _stack.Count; i++)
                {
                    if (horizontal)
                    {
                        LineTo(_x + _stack[i], _y);
                    }
                    else
                    {
                        LineTo(_x, _y + _stack[i]);
                    }
                    horizontal = !horizontal;
                }
                _stack.Clear();
            }

            /// <summary>
            /// vvcurveto: curves that start and end vertically, four operands each. An operand
            /// count of the form 4n + 1 adds a leading dx1 for the first curve only.
            /// </summary>
            private void VvCurveTo()
            {
                int i = 0;
                double dx1 = 0d;
                if (_stack.Count % 4 == 1)
                {
                    dx1 = _stack[0];
                    i = 1;
                }
                while (i + 3 < _stack.Count)
                {
                    CurveTo(dx1, _stack[i], _stack[i + 1], _stack[i + 2], 0d, _stack[i + 3]);
                    dx1 = 0d;
                    i += 4;
                }
                _stack.Clear();
            }

            /// <summary>
            /// hhcurveto: the horizontal counterpart of vvcurveto, with an optional leading dy1 for
            /// the first curve only.
            /// </summary>
            private void HhCurveTo()
            {
                int i = 0;
                double dy1 = 0d;
                if (_stack.Count % 4 == 1)
                {
                    dy1 = _stack[0];
                    i = 1;
                }
                while (i + 3 < _stack.Count)
                {
                    CurveTo(_stack[i], dy1, _stack[i + 1], _stack[i + 2], _stack[i + 3], 0d);
                    dy1 = 0d;
                    i += 4;
                }
                _stack.Clear();
            }

            /// <summary>
            /// Handles vhcurveto when verticalFirst is true and hvcurveto otherwise. Each curve
            /// takes four operands and alternates between starting vertical and ending horizontal,
            /// and the reverse. When exactly five remain, the fifth fills the last curve's
            /// otherwise-zero end coordinate. With nine operands, the first curve uses operands 0
            /// to 3 and the second uses 4 to 8.
            /// </summary>
            private void AlternatingCurves(bool verticalFirst)
            {
                bool vertical = verticalFirst;
                int i = 0;
                int count = _stack.Count;
                while (count - i >= 4)
                {
                    bool last = count - i == 5;
                    double dx1, dy1, dx2, dy2, dx3, dy3;
                    if (vertical)
                    {
                        dx1 = 0d;
                        dy1 = _stack[i];
                        dx2 = _stack[i + 1];
                        dy2 = _stack[i + 2];
                        dx3 = _stack[i + 3];
                        dy3 = last ? _stack[i + 4] : 0d;
                    }
                    else
                    {
                        dx1 = _stack[i];
                        dy1 = 0d;
                        dx2 = _stack[i + 1];
                        dy2 = _stack[i + 2];
                        dx3 = last ? _stack[i + 4] : 0d;
                        dy3 = _stack[i + 3];
                    }
                    CurveTo(dx1, dy1, dx2, dy2, dx3, dy3);
                    i += 4;
                    vertical = !vertical;
                }
                _stack.Clear();
            }

            /// <summary>
            /// Closes any open contour first, so each moveto starts a new contour. The command
            /// stores the absolute target point.
            /// </summary>
            private void MoveTo(double x, double y)
            {
                CloseIfNeeded();
                _x = x;
                _y = y;
                _contourOpen = true;
                _commands.Add(new Cff2PathCommand(Cff2PathKind.Move, new SingleItemCollection<(double, double)>((x, y))));
            }

            private void LineTo(double x, double y)
            {
                _x = x;
                _y = y;
                _commands.Add(new Cff2PathCommand(Cff2PathKind.Line, new SingleItemCollection<(double, double)>((x, y))));
            }

            /// <summary>
            /// Takes three relative steps and stores both control points and the end point as
            /// absolute coordinates, each chained from the one before. The current point then moves
            /// to the end point.
            /// </summary>
            private void CurveTo(double dx1, double dy1, double dx2, double dy2, double dx3, double dy3)
            {
                (double, double) first = (_x + dx1, _y + dy1);
                (double, double) second = (first.Item1 + dx2, first.Item2 + dy2);
                (double, double) third = (second.Item1 + dx3, second.Item2 + dy3);
                _x = third.Item1;
                _y = third.Item2;
                _commands.Add(new Cff2PathCommand(
                    Cff2PathKind.Curve,
                    new ArrayView<(double, double)>(new[] { first, second, third })));
            }

            /// <summary>
            /// Close commands carry no points, and the flag keeps a second call from adding another
            /// one.
            /// </summary>
            private void CloseIfNeeded()
            {
                if (_contourOpen)
                {
                    _commands.Add(new Cff2PathCommand(Cff2PathKind.Close, Array.Empty<(double, double)>()));
                    _contourOpen = false;
                }
            }

            /// <summary>
            /// Returns 0 for a missing operand, so a short moveto moves by 0 instead of throwing.
            /// </summary>
            private double Arg(int index)
            {
                if (index >= _stack.Count)
                {
                    return 0d;
                }
                return _stack[index];
            }

            /// <summary>
            /// Pushes one Type 2 operand and returns the position after it. Unlike DICT data, byte
            /// 255 introduces a 16.16 fixed-point value: bytes 00 01 80 00 give 98304 / 65536 =
            /// 1.5.
            /// </summary>
            private int ReadNumber(ReadOnlySpan<byte> bytes, int pos)
            {
                byte b0 = bytes[pos];
                if (b0 == 28)
                {
                    _stack.Add((short)(bytes[pos + 1] << 8 | bytes[pos + 2]));
                    return pos + 3;
                }
                if (b0 < 247)
                {
                    _stack.Add(b0 - 139);
                    return pos + 1;
                }
                if (b0 < 251)
                {
                    _stack.Add((b0 - 247) * 256 + bytes[pos + 1] + 108);
                    return pos + 2;
                }
                if (b0 < 255)
                {
                    _stack.Add(-(b0 - 251) * 256 - bytes[pos + 1] - 108);
                    return pos + 2;
                }
                int fixedValue = bytes[pos + 1] << 24 | bytes[pos + 2] << 16 | bytes[pos + 3] << 8 | bytes[pos + 4];
                _stack.Add(fixedValue / 65536d);
                return pos + 5;
            }
        }
    }
}
