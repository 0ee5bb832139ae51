using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace AlnoTo.Text;

/// <summary>
/// Implementation of the Unicode Bidirectional Algorithm (UAX #9).
/// <para>
/// This class implements rules P2–P3, X1–X10, BD16 (bracket pairs for N0),
/// W1–W7, N0–N2, I1–I2, and L1–L2. The L2 reorder step operates on visual-level ordering.
/// </para>
/// <para>
/// Reference: https://www.unicode.org/reports/tr9/
/// </para>
/// </summary>
public static class BidiAlgorithm
{
    /// <summary>Auto-detect base direction from first strong character (P2–P3).</summary>
    public const int Auto = -1;

    /// <summary>Force left-to-right base direction.</summary>
    public const int LeftToRight = 0;

    /// <summary>Force right-to-left base direction.</summary>
    public const int RightToLeft = 1;

    /// <summary>
    /// Resolves Unicode Bidirectional Algorithm levels for a paragraph of codepoints.
    /// </summary>
    /// <param name="codepoints">The Unicode codepoints of the paragraph.</param>
    /// <param name="baseDirection"><see cref="Auto"/>, <see cref="LeftToRight"/>, or <see cref="RightToLeft"/>.</param>
    /// <returns>A <see cref="BidiResult"/> containing per-character levels and the L2 visual order.</returns>
    public static BidiResult Resolve(IReadOnlyList<int> codepoints, int baseDirection = Auto)
    {
        // Each stage below reads arrays filled by the stages before it, so the order of calls
        // matters: classes, then paragraph level, then isolate matching, explicit levels, X9
        // removal, run sequences, weak and neutral types, L1 and finally L2.
        ArgumentNullException.ThrowIfNull(codepoints);
        int count = codepoints.Count;
        BidiClass[] classes = new BidiClass[count];
        for (int i = 0; i < count; i++)
        {
            // One class is looked up per codepoint, so the arrays below are indexed by codepoint
            // position, not by UTF-16 unit.
            classes[i] = BidiClassTable.Of(codepoints[i]);
        }
        // Any value other than LeftToRight or RightToLeft, not just Auto, falls through to the
        // P2–P3 scan over the whole text.
        int paraLevel = baseDirection switch
        {
            LeftToRight => 0,
            RightToLeft => 1,
            _ => ResolveAutoDirection(classes, 0, count),
        };
        // Both arrays start at -1 and are filled by one stack pass: an isolate initiator maps to
        // its PDI's index, or to count when it has no match, and a matched PDI maps back to its
        // initiator.
        int[] matchingPdi = new int[count];
        int[] matchingIsolatingInit = new int[count];
        ComputeIsolatingRunSequenceMatches(classes, matchingPdi, matchingIsolatingInit);
        // The original classes stay untouched in classes, because the X9 removal tests and rule L1
        // need them; effective receives override classes and, later, the resolved weak and neutral
        // types.
        BidiClass[] effective = (BidiClass[])classes.Clone();
        int[] levels = new int[count];
        ResolveExplicitLevels(classes, effective, levels, paraLevel, matchingPdi);
        // Removed characters are turned into BN so that ResolveWeak can drop them from each
        // isolating run sequence.
        for (int i = 0; i < count; i++)
        {
            if (IsRemovedByX9(classes[i]))
            {
                effective[i] = BidiClass.BN;
            }
        }
        // Each removed character takes the level of the nearest preceding kept character, or the
        // paragraph level at the start. This stops it from splitting a level run; for example,
        // levels 1, PDF, 1 become one run instead of three.
        int prev = paraLevel;
        for (int i = 0; i < count; i++)
        {
            if (IsRemovedByX9(classes[i]))
            {
                levels[i] = prev;
            }
            else
            {
                prev = levels[i];
            }
        }
        // Runs are grouped into isolating run sequences only after X9, so the levels of the
        // removed characters are already in place.
        List<IsolatingRunSequence> sequences = BuildIsolatingRunSequences(
            classes, effective, levels, paraLevel, matchingPdi, matchingIsolatingInit, codepoints);
        foreach (IsolatingRunSequence seq in sequences)
        {
            ResolveWeak(seq, effective, levels, codepoints);
        }
        // ResolveWeak raises the levels of kept characters (I1–I2) but skips BN entries, so this
        // pass copies the new levels onto the removed characters again.
        int last = paraLevel;
        for (int i = 0; i < count; i++)
        {
            if (IsRemovedByX9(classes[i]))
            {
                levels[i] = last;
            }
            else
            {
                last = levels[i];
            }
        }
        // L1 uses the original classes, so separators and trailing whitespace are found even after
        // their types were rewritten during resolution.
        ApplyRuleL1(classes, levels, paraLevel, count);
        int[] order = ResolveL2(levels, classes, paraLevel, count);
        return new BidiResult(paraLevel, levels, order);
    }

    /// <summary>
    /// These are the classes that X9 treats as absent: boundary neutrals and the embedding and
    /// override controls, but not the isolate controls.
    /// </summary>
    private static bool IsRemovedByX9(BidiClass cls)
    {
        return cls == BidiClass.BN || cls is BidiClass.LRE or BidiClass.RLE or BidiClass.LRO or BidiClass.RLO or BidiClass.PDF;
    }

    private static bool IsIsolateInitiator(BidiClass cls)
    {
        return cls is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI;
    }

    /// <summary>
    /// An isolate initiator raises the depth, so strong characters inside an isolate are skipped; a
    /// PDI lowers it, and an unmatched PDI at depth 0 is ignored. For example, "RLI R PDI L" yields
    /// 0. Text with no strong character at depth 0 also yields 0.
    /// </summary>
    private static int ResolveAutoDirection(BidiClass[] classes, int start, int end)
    {
        int depth = 0;
        for (int i = start; i < end; i++)
        {
            BidiClass cls = classes[i];
            if (IsIsolateInitiator(cls))
            {
                depth++;
                continue;
            }
            if (cls == BidiClass.PDI)
            {
                if (depth > 0)
                {
                    depth--;
                }
                continue;
            }
            if (depth == 0)
            {
                if (cls == BidiClass.L)
                {
                    return 0;
                }
                if (cls is BidiClass.R or BidiClass.AL)
                {
                    return 1;
                }
            }
        }
        return 0;
    }

    private static void ComputeIsolatingRunSequenceMatches(BidiClass[] classes, int[] matchingPdi, int[] matchingIsolatingInit)
    {
        int count = classes.Length;
        for (int i = 0; i < count; i++)
        {
            matchingPdi[i] = -1;
            matchingIsolatingInit[i] = -1;
        }
        Stack<int> stack = new();
        for (int i = 0; i < count; i++)
        {
            BidiClass cls = classes[i];
            if (IsIsolateInitiator(cls))
            {
                // Count is the "no matching PDI" marker; it is overwritten below only if a PDI
                // pops this initiator.
                matchingPdi[i] = count;
                stack.Push(i);
            }
            else if (cls == BidiClass.PDI)
            {
                // A PDI with an empty stack keeps -1 in both arrays and is treated as unmatched
                // later.
                if (stack.Count > 0)
                {
                    int init = stack.Pop();
                    matchingPdi[init] = i;
                    matchingIsolatingInit[i] = init;
                }
            }
        }
    }

    private static void ResolveExplicitLevels(BidiClass[] classes, BidiClass[] effective, int[] levels, int paraLevel, int[] matchingPdi)
    {
        int count = classes.Length;
        // The bottom entry holds the paragraph level with no override; embedding, override and
        // isolate entries are pushed above it.
        Stack<DirectionalStatusEntry> status = new();
        status.Push(new DirectionalStatusEntry(paraLevel, BidiClass.ON, false));
        // overOverflow counts isolate initiators that could not push an entry, overValid counts
        // embeddings and overrides that could not, and validIsolate counts isolate entries that
        // are currently on the stack.
        int overOverflow = 0, overValid = 0, validIsolate = 0;
        for (int i = 0; i < count; i++)
        {
            BidiClass cls = classes[i];
            switch (cls)
            {
                case BidiClass.RLE:
                case BidiClass.LRE:
                case BidiClass.RLO:
                case BidiClass.LRO:
                    // The embedding control itself gets the enclosing level; it is removed by X9
                    // later and then takes its neighbour's level anyway.
                    levels[i] = status.Peek().Level;
                    int newLevelF = cls is BidiClass.RLE or BidiClass.RLO ? ComputeHigherOddLevel(status.Peek().Level) : ComputeLowerEvenLevel(status.Peek().Level);
                    // A push happens only if the new level fits within 125 and no overflow is
                    // pending. Otherwise the control is counted as an overflow embedding, unless
                    // it sits inside an overflow isolate, where it is ignored.
                    if (newLevelF <= MaxDepth && overOverflow == 0 && overValid == 0)
                    {
                        // ON in the entry means no override; RLO and LRO force the characters they
                        // enclose to R or L.
                        BidiClass o = cls == BidiClass.RLO ? BidiClass.R : cls == BidiClass.LRO ? BidiClass.L : BidiClass.ON;
                        status.Push(new DirectionalStatusEntry(newLevelF, o, false));
                    }
                    else
                    {
                        if (overOverflow == 0)
                        {
                            overValid++;
                        }
                    }
                    break;

                case BidiClass.RLI:
                case BidiClass.LRI:
                case BidiClass.FSI:
                    {
                    // The initiator belongs to the outer level and takes the outer override, so it
                    // is assigned before its own entry is pushed.
                    levels[i] = status.Peek().Level;
                    if (status.Peek().OverrideClass != BidiClass.ON)
                    {
                        effective[i] = status.Peek().OverrideClass;
                    }
                    bool isolateRTL;
                    if (cls == BidiClass.FSI)
                    {
                        // For an unmatched FSI the P2–P3 scan runs to the end of the text.
                        int matchingPdiIdx = matchingPdi[i] == count ? count : matchingPdi[i];
                        isolateRTL = ResolveAutoDirection(classes, i + 1, matchingPdiIdx) == 1;
                    }
                    else
                    {
                        isolateRTL = cls == BidiClass.RLI;
                    }
                    int newLevelI = isolateRTL ? ComputeHigherOddLevel(status.Peek().Level) : ComputeLowerEvenLevel(status.Peek().Level);
                    if (newLevelI <= MaxDepth && overOverflow == 0 && overValid == 0)
                    {
                        validIsolate++;
                        status.Push(new DirectionalStatusEntry(newLevelI, BidiClass.ON, true));
                    }
                    else
                    {
                        overOverflow++;
                    }
                    break;
                }
                case BidiClass.PDI:
                    // A PDI that closes an overflow isolate only lowers that count. A PDI that
                    // closes a valid isolate pops every embedding opened inside it and then the
                    // isolate entry itself, and clears the overflow embedding count.
                    if (overOverflow > 0)
                    {
                        overOverflow--;
                    }
                    else if (validIsolate != 0)
                    {
                        overValid = 0;
                        while (!status.Peek().IsIsolate)
                        {
                            status.Pop();
                        }
                        status.Pop();
                        validIsolate--;
                    }
                    // As with initiators, the PDI's level and override are read after popping, so
                    // it gets the same level as its initiator.
                    levels[i] = status.Peek().Level;
                    if (status.Peek().OverrideClass != BidiClass.ON)
                    {
                        effective[i] = status.Peek().OverrideClass;
                    }
                    break;

                case BidiClass.PDF:
                    // PDF is ignored inside an overflow isolate and cancels an overflow embedding
                    // first. It never pops an isolate entry or the bottom paragraph entry.
                    if (overOverflow > 0)
                    {
                        // ignore
                    }
                    else if (overValid > 0)
                    {
                        overValid--;
                    }
                    else if (!status.Peek().IsIsolate && status.Count >= 2)
                    {
                        status.Pop();
                    }
                    levels[i] = status.Peek().Level;
                    break;

                case BidiClass.B:
                    // A paragraph separator ends every open embedding and isolate, so the text
                    // that follows starts again at the paragraph level.
                    status.Clear();
                    status.Push(new DirectionalStatusEntry(paraLevel, BidiClass.ON, false));
                    overOverflow = 0;
                    overValid = 0;
                    validIsolate = 0;
                    levels[i] = paraLevel;
                    break;

                case BidiClass.BN:
                    // BN takes the current level but never the override class, because it is
                    // removed by X9 anyway.
                    levels[i] = status.Peek().Level;
                    break;

                default:
                    levels[i] = status.Peek().Level;
                    if (status.Peek().OverrideClass != BidiClass.ON)
                    {
                        effective[i] = status.Peek().OverrideClass;
                    }
                    break;
            }
        }
    }

    private static int ComputeHigherOddLevel(int level)
    {
        // Addition binds tighter than |, so this is (level + 1) | 1: 0 gives 1, 1 gives 3 and 2
        // gives 3.
        return level + 1 | 1;
    }

    private static int ComputeLowerEvenLevel(int level)
    {
        // This is (level + 2) & ~1, the next even level above: 0 gives 2, 1 gives 2 and 2 gives 4.
        return level + 2 & ~1;
    }

    private static List<IsolatingRunSequence> BuildIsolatingRunSequences(
        BidiClass[] classes, BidiClass[] effective, int[] levels, int paraLevel,
        int[] matchingPdi, int[] matchingIsolatingInit, IReadOnlyList<int> codepoints)
    {
        int count = classes.Length;
        List<List<int>> runs = new();
        // Level runs are maximal spans of equal level in logical order. Removed characters already
        // carry a neighbour's level here, so they sit inside these runs.
        int k = 0;
        while (k < count)
        {
            int level = levels[k];
            List<int> run = new() { k };
            int j = k + 1;
            while (j < count && levels[j] == level)
            {
                run.Add(j);
                j++;
            }
            runs.Add(run);
            k = j;
        }
        int[] runIndexOfChar = new int[count];
        for (int r = 0; r < runs.Count; r++)
        {
            foreach (int c in runs[r])
            {
                runIndexOfChar[c] = r;
            }
        }
        bool[] consumed = new bool[runs.Count];
        List<IsolatingRunSequence> sequences = new();
        for (int start = 0; start < runs.Count; start++)
        {
            if (consumed[start])
            {
                continue;
            }
            int firstChar = runs[start][0];
            // A run that starts with a matched PDI continues the sequence of its initiator, which
            // starts earlier in the text, so it is never the start of a new sequence.
            if (classes[firstChar] == BidiClass.PDI && matchingIsolatingInit[firstChar] != -1)
            {
                continue;
            }
            List<int> sequenceRuns = new() { start };
            consumed[start] = true;
            int endRunIdx = start;
            while (true)
            {
                List<int> endRun = runs[endRunIdx];
                int lastCharInRun = endRun[^1];
                // Sequences are chained only through a run that ends in a matched isolate
                // initiator. The chain jumps to the run that holds the matching PDI, despite the
                // name initiator below.
                if (!IsIsolateInitiator(classes[lastCharInRun]) || matchingPdi[lastCharInRun] == count)
                {
                    break;
                }
                int initiator = matchingPdi[lastCharInRun];
                int nextRunIdx = runIndexOfChar[initiator];
                if (consumed[nextRunIdx])
                {
                    break;
                }
                sequenceRuns.Add(nextRunIdx);
                consumed[nextRunIdx] = true;
                endRunIdx = nextRunIdx;
            }
            List<int> merged = new();
            foreach (int runIdx in sequenceRuns)
            {
                merged.AddRange(runs[runIdx]);
            }
            int level0 = levels[merged[0]];
            int firstPos = merged[0];
            int prevChar = FindPrecedingTextChar(classes, firstPos);
            int prevLevel = prevChar < 0 ? paraLevel : levels[prevChar];
            // sos is the parity of the higher of the sequence's level and the level of the nearest
            // kept character before it, or the paragraph level. For example, level 2 after a level
            // 1 character gives max 2, so sos is 0 (L).
            int sos1 = Math.Max(level0, prevLevel) % 2;
            int lastClass = merged[^1];
            int next1;
            // A sequence that ends with an unmatched isolate initiator compares against the
            // paragraph level instead of the following character.
            if (IsIsolateInitiator(classes[lastClass]) && matchingPdi[lastClass] == count)
            {
                next1 = Math.Max(level0, paraLevel) % 2;
            }
            else
            {
                int followingPosFirst = FindFollowingTextChar(classes, lastClass);
                int nextLevel = followingPosFirst < 0 ? paraLevel : levels[followingPosFirst];
                next1 = Math.Max(level0, nextLevel) % 2;
            }
            IsolatingRunSequence seq = new()
            {
                Indices = merged.ToArray(),
                SosLevel = sos1,
                EosLevel = next1
            };
            sequences.Add(seq);
        }
        return sequences;
    }

    private static int FindPrecedingTextChar(BidiClass[] classes, int startIndex)
    {
        for (int i = startIndex - 1; i >= 0; i--)
        {
            if (!IsRemovedByX9(classes[i]))
            {
                return i;
            }
        }
        return -1;
    }

    private static int FindFollowingTextChar(BidiClass[] classes, int startIndex)
    {
        for (int i = startIndex + 1; i < classes.Length; i++)
        {
            if (!IsRemovedByX9(classes[i]))
            {
                return i;
            }
        }
        return -1;
    }

    private static void ResolveWeak(IsolatingRunSequence seq, BidiClass[] effective, int[] levels, IReadOnlyList<int> codepoints)
    {
        // Removed characters (BN) are dropped, so the W and N rules below see kept characters as
        // adjacent. keepIdx maps each compacted position back to the text index.
        int[] indices = seq.Indices;
        List<int> keepIdx = new(indices.Length);
        foreach (int i in indices)
        {
            if (effective[i] != BidiClass.BN)
            {
                keepIdx.Add(i);
            }
        }
        int n = keepIdx.Count;
        if (n == 0)
        {
            return;
        }
        BidiClass[] t = new BidiClass[n];
        for (int k = 0; k < n; k++)
        {
            t[k] = effective[keepIdx[k]];
        }
        BidiClass sos = seq.SosLevel == 1 ? BidiClass.R : BidiClass.L;
        BidiClass eos = seq.EosLevel == 1 ? BidiClass.R : BidiClass.L;
        // W1: NSM copies the previous type, or sos at the start, but becomes ON after an isolate
        // initiator or a PDI. Because prev is updated after the change, a chain of NSMs all take
        // the same type.
        BidiClass prev = sos;
        for (int k = 0; k < n; k++)
        {
            if (t[k] == BidiClass.NSM)
            {
                t[k] = IsIsolateInitiator(prev) || prev == BidiClass.PDI ? BidiClass.ON : prev;
            }
            prev = t[k];
        }
        // W2: EN becomes AN when the last strong type (L, R or AL), or sos, is AL.
        BidiClass w2Prev = sos;
        for (int k = 0; k < n; k++)
        {
            if (t[k] == BidiClass.EN && w2Prev == BidiClass.AL)
            {
                t[k] = BidiClass.AN;
            }
            if (t[k] is BidiClass.R or BidiClass.L or BidiClass.AL)
            {
                w2Prev = t[k];
            }
        }
        for (int k = 0; k < n; k++)
        {
            if (t[k] == BidiClass.AL)
            {
                t[k] = BidiClass.R;
            }
        }
        // W4 needs both neighbours, so the first and last positions are skipped. Updates are made
        // in place, so for "1,2" the types EN CS EN become EN EN EN.
        for (int k = 1; k < n - 1; k++)
        {
            if (t[k] == BidiClass.ES && t[k - 1] == BidiClass.EN && t[k + 1] == BidiClass.EN)
            {
                t[k] = BidiClass.EN;
            }
            else if (t[k] == BidiClass.CS && t[k - 1] == t[k + 1] && (t[k - 1] == BidiClass.EN || t[k - 1] == BidiClass.AN))
            {
                t[k] = t[k - 1];
            }
        }
        for (int k = 0; k < n; k++)
        {
            if (t[k] == BidiClass.ET)
            {
                // W5: a whole run of ETs becomes EN if an EN is directly before or after it. For
                // example, "$12" gives ET EN EN, which becomes EN EN EN; the index then jumps past
                // the run.
                int start = k;
                int p = k;
                while (p < n && t[p] == BidiClass.ET)
                {
                    p++;
                }
                bool prevEN = start > 0 && t[start - 1] == BidiClass.EN;
                bool nextEN = p < n && t[p] == BidiClass.EN;
                if (prevEN || nextEN)
                {
                    for (int j = start; j < p; j++)
                    {
                        t[j] = BidiClass.EN;
                    }
                }
                k = p - 1;
            }
        }
        for (int k = 0; k < n; k++)
        {
            if (t[k] is BidiClass.ES or BidiClass.ET or BidiClass.CS)
            {
                t[k] = BidiClass.ON;
            }
        }
        // W7: EN becomes L when the last L or R before it, or sos, is L. ON does not affect that
        // choice.
        BidiClass w7Prev = sos;
        for (int k = 0; k < n; k++)
        {
            if (t[k] == BidiClass.EN && w7Prev == BidiClass.L)
            {
                t[k] = BidiClass.L;
            }
            if (t[k] is BidiClass.L or BidiClass.R)
            {
                w7Prev = t[k];
            }
        }
        // N0 runs before N1 so that brackets already resolved to L or R act as strong boundaries
        // for the neutral runs around them.
        ResolveNeutralCore(t, keepIdx, codepoints, sos, levels);
        for (int k = 0; k < n; k++)
        {
            if (IsNeutralOrIsolate(t[k]))
            {
                int start = k;
                int p = k;
                while (p < n && IsNeutralOrIsolate(t[p]))
                {
                    p++;
                }
                // N1: EN and AN count as R at either edge, and sos or eos stand in at the ends of
                // the sequence. For example, R ON EN makes the ON R. A run changes only when both
                // sides agree.
                BidiClass leftDir = start > 0 ? ToStrongDirection(t[start - 1]) : sos;
                BidiClass rightDir = p < n ? ToStrongDirection(t[p]) : eos;
                if (leftDir == rightDir)
                {
                    if (leftDir == BidiClass.L || leftDir == BidiClass.R)
                    {
                        for (int j = start; j < p; j++)
                        {
                            t[j] = leftDir;
                        }
                    }
                }
                k = p - 1;
            }
        }
        for (int k = 0; k < n; k++)
        {
            if (IsNeutralOrIsolate(t[k]))
            {
                // N2: any neutral still left takes the embedding direction of its level, R for odd
                // levels and L for even levels.
                t[k] = (levels[keepIdx[k]] & 1) == 1 ? BidiClass.R : BidiClass.L;
            }
        }
        // I1–I2 raise the level by the resolved type. On even level 2, R becomes 3 and AN or EN
        // becomes 4; on odd level 1, L, EN or AN becomes 2.
        for (int k = 0; k < n; k++)
        {
            int bl = levels[keepIdx[k]];
            if ((bl & 1) == 0)
            {
                if (t[k] == BidiClass.R)
                {
                    levels[keepIdx[k]] = bl + 1;
                }
                else if (t[k] == BidiClass.AN || t[k] == BidiClass.EN)
                {
                    levels[keepIdx[k]] = bl + 2;
                }
            }
            else
            {
                if (t[k] == BidiClass.L || t[k] == BidiClass.EN || t[k] == BidiClass.AN)
                {
                    levels[keepIdx[k]] = bl + 1;
                }
            }
        }
        for (int k = 0; k < n; k++)
        {
            effective[keepIdx[k]] = t[k];
        }
    }

    private static bool IsNeutralOrIsolate(BidiClass cls)
    {
        return cls is BidiClass.B or BidiClass.S or BidiClass.WS or BidiClass.ON
            or BidiClass.FSI or BidiClass.LRI or BidiClass.RLI or BidiClass.PDI;
    }

    private static BidiClass ToStrongDirection(BidiClass cls)
    {
        return cls switch
        {
            BidiClass.L => BidiClass.L,
            BidiClass.R => BidiClass.R,
            BidiClass.EN => BidiClass.R,
            BidiClass.AN => BidiClass.R,
            _ => cls,
        };
    }

    private static void ResolveNeutralCore(BidiClass[] t, List<int> keepIdx,
        IReadOnlyList<int> codepoints, BidiClass sos, int[] levels)
    {
        int n = t.Length;
        // Each stack entry holds the expected closing codepoint in StartIdx and the opener's
        // compacted position in EndIdx. Each pair holds the opener and closer positions.
        List<(int StartIdx, int EndIdx)> stack = new();
        List<(int StartIdx, int EndIdx)> pairs = new();
        // The scan stops once the opener stack has grown past 63 entries; pairs found up to then
        // are still resolved.
        for (int k = 0; k < n && stack.Count <= MaxBracketNestingDepth; k++)
        {
            if (t[k] != BidiClass.ON)
            {
                continue;
            }
            int cp = codepoints[keepIdx[k]];
            int cpClosed = Canonicalize(cp);
            // Only characters that still have type ON take part, so a bracket that was overridden
            // to L or R is never paired.
            if (OpenToClosing.TryGetValue(cpClosed, out int closing))
            {
                stack.Add((closing, k));
            }
            else if (IsClosingBracket(cp))
            {
                int cpCanon = Canonicalize(cp);
                for (int s = stack.Count - 1; s >= 0; s--)
                {
                    if (stack[s].StartIdx == cpCanon)
                    {
                        pairs.Add((stack[s].EndIdx, k));
                        stack.RemoveRange(s, stack.Count - s);
                        break;
                    }
                }
            }
        }
        // Pairs are handled in opener order, because a bracket resolved earlier becomes strong
        // context for later pairs.
        pairs.Sort(static (a, b) => a.StartIdx.CompareTo(b.StartIdx));
        // Levels have not yet been raised by I1–I2 here, and a sequence shares one level, so the
        // first kept character gives the embedding direction.
        BidiClass e = (levels[keepIdx[0]] & 1) == 1 ? BidiClass.R : BidiClass.L;
        foreach ((int StartIdx, int EndIdx) pair in pairs)
        {
            int startIdx = pair.StartIdx;
            int endIdx = pair.EndIdx;
            bool foundE = false;
            bool foundNotE = false;
            // N0 b–d: a strong type that matches the embedding direction inside the pair wins at
            // once. Only opposite types lead to a check of the context before the opener. A pair
            // with no strong type inside is left unchanged.
            for (int m = startIdx + 1; m < endIdx; m++)
            {
                BidiClass dir = ToStrongDirection(t[m]);
                if (dir == BidiClass.L || dir == BidiClass.R)
                {
                    if (dir == e)
                    {
                        foundE = true;
                        break;
                    }
                    foundNotE = true;
                }
            }
            BidiClass newC;
            if (foundE)
            {
                newC = e;
            }
            else if (!foundNotE)
            {
                continue;
            }
            else
            {
                // The context is the nearest strong type before the opener within the sequence, or
                // sos. The opposite direction is chosen only if the context agrees with it.
                BidiClass context = sos;
                for (int m = startIdx - 1; m >= 0; m--)
                {
                    BidiClass dir = ToStrongDirection(t[m]);
                    if (dir == BidiClass.L || dir == BidiClass.R)
                    {
                        context = dir;
                        break;
                    }
                }
                BidiClass notE = e == BidiClass.L ? BidiClass.R : BidiClass.L;
                newC = context == notE ? notE : e;
            }
            t[startIdx] = newC;
            t[endIdx] = newC;
            // The original class is looked up again because W1 already replaced NSM in t. Only
            // NSMs that directly follow each bracket take the bracket's new type.
            for (int m = startIdx + 1; m < n; m++)
            {
                if (codepoints[keepIdx[m]] == 0 || BidiClassTable.Of(codepoints[keepIdx[m]]) != BidiClass.NSM)
                {
                    break;
                }
                t[m] = newC;
            }
            for (int m = endIdx + 1; m < n; m++)
            {
                if (codepoints[keepIdx[m]] == 0 || BidiClassTable.Of(codepoints[keepIdx[m]]) != BidiClass.NSM)
                {
                    break;
                }
                t[m] = newC;
            }
        }
    }

    /// <summary>
    /// Two codepoint pairs are folded together, so an opener and a closer match in either form.
    /// </summary>
    private static int Canonicalize(int cp)
    {
        return cp switch
        {
            CanonLeftAngle1 => CanonLeftAngle,
            CanonRightAngle1 => CanonRightAngle,
            _ => cp,
        };
    }

    private static bool IsClosingBracket(int cp)
    {
        int c = Canonicalize(cp);
        return PairedBracketTypes.Contains(c);
    }

    private static void ApplyRuleL1(BidiClass[] classes, int[] levels, int paraLevel, int count)
    {
        // wsRunStart marks the start of the current run of whitespace, isolate controls and
        // removed characters. The run is reset to the paragraph level only if a separator or the
        // end of the text follows it.
        int wsRunStart = -1;
        for (int i = 0; i < count; i++)
        {
            BidiClass cls = classes[i];
            // For example, with paragraph level 1, "x␠␠\t" sets the two spaces and the tab to
            // level 1, while "␠x" keeps the space's resolved level.
            if (cls is BidiClass.B or BidiClass.S)
            {
                levels[i] = paraLevel;
                if (wsRunStart >= 0)
                {
                    for (int j = wsRunStart; j < i; j++)
                    {
                        levels[j] = paraLevel;
                    }
                }
                wsRunStart = -1;
                continue;
            }
            if (cls is BidiClass.WS or BidiClass.FSI or BidiClass.LRI or BidiClass.RLI or BidiClass.PDI || IsRemovedByX9(cls))
            {
                if (wsRunStart < 0)
                {
                    wsRunStart = i;
                }
                continue;
            }
            wsRunStart = -1;
        }
        if (wsRunStart >= 0)
        {
            for (int j = wsRunStart; j < count; j++)
            {
                levels[j] = paraLevel;
            }
        }
    }

    /// <summary>
    /// order[v] gives the logical index shown at visual position v; it starts as the identity.
    /// </summary>
    private static int[] ResolveL2(int[] levels, BidiClass[] classes, int paraLevel, int count)
    {
        int[] order = new int[count];
        for (int i = 0; i < count; i++)
        {
            order[i] = i;
        }
        if (count == 0)
        {
            return order;
        }
        int maxLevel = 0;
        // The start value only drops when an odd level is found. With no odd level and a highest
        // level below it, no reversal happens.
        int minOddLevel = 127;
        for (int i = 0; i < count; i++)
        {
            int lvl = levels[i];
            if (lvl > maxLevel)
            {
                maxLevel = lvl;
            }
            if ((lvl & 1) == 1 && lvl < minOddLevel)
            {
                minOddLevel = lvl;
            }
        }
        // From the highest level down to the lowest odd one, each maximal visual span at or above
        // that level is reversed. For levels 0,1,1,2,2, the order becomes 0,1,2,4,3 after level 2
        // and 0,3,4,2,1 after level 1.
        for (int level = maxLevel; level >= minOddLevel; level--)
        {
            int i = 0;
            while (i < count)
            {
                if (levels[order[i]] >= level)
                {
                    int j = i;
                    while (i < count && levels[order[i]] >= level)
                    {
                        i++;
                    }
                    Array.Reverse(order, j, i - j);
                }
                else
                {
                    i++;
                }
            }
        }
        return order;
    }

    /// <summary>
    /// This is the deepest explicit level that an embedding, override or isolate may push.
    /// </summary>
    private const int MaxDepth = 125;

    /// <summary>
    /// An OverrideClass of ON means no override. IsIsolate marks entries pushed by isolate
    /// initiators, which a PDI pops down to.
    /// </summary>
    private readonly struct DirectionalStatusEntry
    {
        public readonly int Level;
        public readonly BidiClass OverrideClass;
        public readonly bool IsIsolate;

        public DirectionalStatusEntry(int level, BidiClass overrideClass, bool isIsolate)
        {
            Level = level;
            OverrideClass = overrideClass;
            IsIsolate = isIsolate;
        }
    }

    /// <summary>
    /// Indices lists the text positions of the joined level runs in logical order. SosLevel and
    /// EosLevel hold parity only, 0 for L and 1 for R.
    /// </summary>
    private sealed class IsolatingRunSequence
    {
        public required int[] Indices { get; set; }

        public required int SosLevel { get; set; }

        public required int EosLevel { get; set; }
    }

    /// <summary>
    /// This bounds the opener stack used for bracket pairing.
    /// </summary>
    private const int MaxBracketNestingDepth = 63;

    private const int CanonLeftAngle = 0x2329;
    private const int CanonRightAngle = 0x232A;
    private const int CanonLeftAngle1 = 0x3008;
    private const int CanonRightAngle1 = 0x3009;

    /// <summary>
    /// Each entry pairs an opening codepoint with its closing one. Both lookups below are built
    /// from this table.
    /// </summary>
    private static readonly (int Open, int Close)[] BidiBracketPairsTable =
    [
        (0x0028, 0x0029), (0x005B, 0x005D), (0x007B, 0x007D),
        (0x0F3A, 0x0F3B), (0x0F3C, 0x0F3D), (0x169B, 0x169C),
        (0x2045, 0x2046), (0x207D, 0x207E), (0x208D, 0x208E),
        (0x2308, 0x2309), (0x230A, 0x230B), (0x2329, 0x232A),
        (0x2768, 0x2769), (0x276A, 0x276B), (0x276C, 0x276D),
        (0x276E, 0x276F), (0x2770, 0x2771), (0x2772, 0x2773),
        (0x2774, 0x2775), (0x27C5, 0x27C6), (0x27E6, 0x27E7),
        (0x27E8, 0x27E9), (0x27EA, 0x27EB), (0x27EC, 0x27ED),
        (0x27EE, 0x27EF), (0x2983, 0x2984), (0x2985, 0x2986),
        (0x2987, 0x2988), (0x2989, 0x298A), (0x298B, 0x298C),
        (0x298D, 0x2990), (0x298F, 0x298E), (0x2991, 0x2992),
        (0x2993, 0x2994), (0x2995, 0x2996), (0x2997, 0x2998),
        (0x29D8, 0x29D9), (0x29DA, 0x29DB), (0x29FC, 0x29FD),
        (0x2E22, 0x2E23), (0x2E24, 0x2E25), (0x2E26, 0x2E27),
        (0x2E28, 0x2E29), (0x2E55, 0x2E56), (0x2E57, 0x2E58),
        (0x2E59, 0x2E5A), (0x2E5B, 0x2E5C), (0x3008, 0x3009),
        (0x300A, 0x300B), (0x300C, 0x300D), (0x300E, 0x300F),
        (0x3010, 0x3011), (0x3014, 0x3015), (0x3016, 0x3017),
        (0x3018, 0x3019), (0x301A, 0x301B), (0xFE59, 0xFE5A),
        (0xFE5B, 0xFE5C), (0xFE5D, 0xFE5E), (0xFF08, 0xFF09),
        (0xFF3B, 0xFF3D), (0xFF5B, 0xFF5D), (0xFF5F, 0xFF60),
        (0xFF62, 0xFF63),
    ];

    /// <summary>
    /// This maps opening codepoints to their closers. A later duplicate opener would replace an
    /// earlier one.
    /// </summary>
    private static readonly Dictionary<int, int> OpenToClosing = BuildOpenToClosingMap();

    /// <summary>
    /// This set holds only the closing codepoints and is used to recognise closers during pairing.
    /// </summary>
    private static readonly HashSet<int> PairedBracketTypes = BuildPairedBracketTypes();

    private static Dictionary<int, int> BuildOpenToClosingMap()
    {
        Dictionary<int, int> map = new();
        foreach ((int open, int close) in BidiBracketPairsTable)
        {
            map[open] = close;
        }
        return map;
    }

    private static HashSet<int> BuildPairedBracketTypes()
    {
        HashSet<int> set = new();
        foreach ((int _, int close) in BidiBracketPairsTable)
        {
            set.Add(close);
        }
        return set;
    }
}
