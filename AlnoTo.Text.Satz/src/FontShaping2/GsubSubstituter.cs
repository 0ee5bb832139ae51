/*
 * Applies OpenType GSUB substitutions to a list of glyph ids by reading the raw font bytes
 * directly. Load reads the lookup list and the feature list once, producing lookup records and a
 * map from feature tag to lookup indices. Substitute gathers the lookups for the requested tags
 * and runs each one left to right over a copy of the glyph list. At each position a lookup
 * dispatches to the single, multiple, ligature or chained-context handler; chained rules re-enter
 * that dispatch for nested lookups, limited by a nesting depth and a per-call work budget. An
 * optional cluster list is edited in step with each insertion and removal, and read errors of the
 * caught kinds make a subtable or the whole load count as absent instead of throwing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;

namespace FontShaping2;

/// <summary>
/// GSUB kompatibler Parser mit robustem OpenType-Layout-Support.
/// </summary>
internal sealed class GsubSubstituter
{
	/// <summary>
	/// Holds the whole font, so every subtable offset stored in the lookup records is an absolute
	/// position in this array.
	/// </summary>
	private readonly byte[] rohDateien;
	/// <summary>
	/// Indexed by lookup-list index, which is the index that feature tables and nested substitution
	/// records refer to.
	/// </summary>
	private readonly LookupRecord[] lookupRecords;
	/// <summary>
	/// Maps a four-character feature tag to the sorted lookup indices of every feature record that
	/// carries that tag.
	/// </summary>
	private readonly Dictionary<string, int[]> featureLookups;
	/// <summary>
	/// Set only for the length of one Substitute call; when it is non-null, each handler that
	/// changes the glyph count makes the same edit here.
	/// </summary>
	private List<int>? verlauf;
	/// <summary>
	/// Reports the work units used by the current or most recent Substitute call; it is reset to
	/// zero at the start of each call.
	/// </summary>
	internal int WorkCount { get => workCount; }

	/// <summary>
	/// Caps how deeply chained rules may call nested lookups that are themselves chained; deeper
	/// nested records are skipped.
	/// </summary>
	internal const int MaxNestingDepth = 16;
	/// <summary>
	/// Serves two purposes: it caps how far a multiple substitution may grow the sequence, and it
	/// caps the total subtable count accepted by Load.
	/// </summary>
	internal const int MaxGlyphRun = 65536;
	internal const int MaxFeatureGlyphs = 65536;
	internal const int MaxLigatureGlyphs = 65536;
	/// <summary>
	/// Each nested record and each nested subtable attempt costs one unit; when the budget runs
	/// out, the remaining nested records of the call are skipped.
	/// </summary>
	internal const int MaxWorkBudget = 1048576;
	private int nestingDepth;
	private int workCount;

	/// <summary> Verbraucht eine Arbeitseinheit. </summary>
	/// <returns> <c>true</c>, solange das Budget <see cref="GsubSubstituter.MaxWorkBudget"/> nicht erschöpft ist. </returns>
	private bool TryConsumeWork()
		=> workCount < MaxWorkBudget && ++workCount > 0;

	// ---------------------------------------------------------------
	// Konstruktoren
	// ---------------------------------------------------------------

	private GsubSubstituter(byte[] bytes,
			  LookupRecord[] lookups,
			  Dictionary<string, int[]> features)
	{
		// Parsing happens entirely in Load, so the constructor only stores the finished tables.
		rohDateien = bytes;
		lookupRecords = lookups;
		featureLookups = features;
	}

	/// <summary>Gibt an, ob Features und Lookups vorhanden sind.</summary>
	/// <returns> <c>true</c>, sobald die GSUB-Tabelle Features und Lookups besitzt. </returns>
	public bool HasLookups
		=> featureLookups.Count > 0 && lookupRecords.Length > 0;

	/// <summary>
	/// Wendet die angegebenen Feature-Tags auf die Glyphfolge an.
	/// </summary>
	/// <param name="glyphs">Eingabeglyphen.</param>
	/// <param name="featureTags">Tags (bspw. <c>"liga"</c>, <c>"ss01"</c>).</param>
	public List<int> Substitute(
		IReadOnlyList<int> glyphs,
		params string[] featureTags)
	{
		// Runs without cluster tracking.
		return Substitute(glyphs, null, featureTags);
	}

	/// <summary>
	/// Wie <see cref="Substitute(IReadOnlyList{int}, string[])"/>, mit optionaler
	/// paralleler Cluster-Buchhaltung. Wenn <paramref name="cluster"/>
	/// übergeben wird, wird er bei jeder Mutation im Gleichschritt mitgeführt:
	/// bei einer Mehrfachersetzung erben alle Ersatzglyphen den Cluster des
	/// Quellglyphen, eine Ligatur erhält den kleinsten Cluster ihrer Komponenten.
	/// </summary>
	/// <exception cref="ArgumentException"><paramref name="cluster"/> ist nicht <c>null</c> und sein Zähler entspricht nicht dem von <paramref name="glyphs"/>.</exception>
	public List<int> Substitute(
		IReadOnlyList<int> glyphs,
		List<int>? cluster,
		params string[] featureTags)
	{
		// The cluster list is edited in place by index alongside the glyphs, so both lists must
		// start at the same length.
		if (cluster != null && cluster.Count != glyphs.Count)
		{
			throw new ArgumentException(
				"Die Cluster Intiale muss der Eingabeglyphenzähler041",
				Texts.StringTable.StringAt43());
		}
		// Per-call state is set here and cleared in the finally block, so a later call without
		// clusters never edits a stale list.
		verlauf = cluster;
		// The budget is per call; without this reset, one long call would starve every later call.
		workCount = 0;
		try
		{
			return Substituieren(glyphs, featureTags);
		}
		finally
		{
			verlauf = null;
		}
	}

	// ---------------------------------------------------------------
	// Substituierungs-Engine
	// ---------------------------------------------------------------

	private List<int> Substituieren(
		IReadOnlyList<int> glyphs,
		string[] featureTags)
	{
		// The caller's list is copied, so the input is never modified.
		var result = new List<int>(glyphs);

		// Sammle aktivierte Lookup-Indizes, dedupliziere und sortiere sie
		// aufsteigend nach Lookup-Index (GSUB-Spezifikation).
		var activeLookups = new SortedSet<int>();
		foreach (string tag in featureTags)
		{
			// Tags the font does not define contribute nothing and raise no error.
			if (featureLookups.TryGetValue(tag, out var indices))
			{
				foreach (int idx in indices)
				{
					activeLookups.Add(idx);
				}
			}
		}

		// For example, if liga maps to [5, 2] and ss01 maps to [2, 7], the lookups run once each
		// in the order 2, 5, 7, whatever order the tags were given in.
		foreach (int lookupIndex in activeLookups)
		{
			ApplyLookup(lookupIndex, result);
		}

		return result;
	}

	/// <summary>
	/// Wendet ein einziges GSUB-Lookup iterativ auf die Glyphfolge
	/// an, scannt von links nach rechts und überspringt Positionen,
	/// wenn nicht anwendbar(gemäß Schriftinterpretierung:
	/// "Given the list of glyphs and the current position, ... if a glyph specified in the lookup doesn't exist in the sequence, then the lookup doesn't apply.")
	/// </summary>
	private void ApplyLookup(int lookupIndex, List<int> seq)
	{
		// A feature that names a lookup index past the end of the lookup list is ignored.
		if (lookupIndex < 0 || lookupIndex >= lookupRecords.Length) return;

		var lookup = lookupRecords[lookupIndex];
		var span = rohDateien.AsSpan();

		int pos = 0;
		int iterations = 0;
		// The limit is fixed from the starting length; for 10 glyphs it allows 56 passes, which
		// bounds the loop even if substitutions keep growing the sequence.
		int iterLimit = seq.Count * 4 + 16;

		while (pos < seq.Count && iterations++ < iterLimit)
		{
			int consumed = 0;
			int countBefore = seq.Count;

			foreach (int subTable in lookup.SubtableOffsets)
			{
				consumed =
					ApplySubtable(
						span,
						lookup.LookupType,
						subTable,
						seq,
						pos);

				// Only the first subtable that changes something at this position is used; the
				// rest of the lookup's subtables are not tried there.
				if (consumed > 0 || seq.Count != countBefore)
					break;
			}

			// Advances past what was produced, stays in place after a deletion, or moves by one
			// glyph when nothing applied.
			pos += consumed > 0
				? consumed
				: seq.Count < countBefore ? 0 : 1;
		}
	}

	// ---------------------------------------------------------------
	// Lookup Subtable-Dispatch
	// ---------------------------------------------------------------

	private int ApplySubtable(
		ReadOnlySpan<byte> d,
		int type,
		int t,
		List<int> seq,
		int pos)
	{
		// Truncated data makes the span reads throw ArgumentOutOfRangeException, which is an
		// ArgumentException, so the subtable is treated as not applying at this position.
		try
		{
			return type switch
			{
				1 => ApplySingle(d, t, seq, pos),       // Single
				2 => ApplyMultiple(d, t, seq, pos),     // Multiple
				4 => ApplyLigature(d, t, seq, pos),     // Liga
				6 => ApplyChainContext(d, t, seq, pos), // Chain
				_ => 0
			};
		}
		catch (Exception ex) when (ex is ArgumentException
									 or IndexOutOfRangeException
									 or InvalidOperationException)
		{
			return 0;
		}
	}

	/// <summary>
	/// Returns 1 when the glyph at pos was replaced and 0 otherwise; the length of the sequence
	/// never changes here.
	/// </summary>
	private static int ApplySingle(
		ReadOnlySpan<byte> d,
		int t,
		List<int> seq,
		int pos)
	{
		// SingleSubst-Format 1 (Delta) oder Format 2 (Ersatz).
		ushort fmt = ReadUInt16BE(d, t);
		// Coverage offsets are relative to the start of the subtable.
		int covOff = t + ReadUInt16BE(d, t + 2);
		int coverIdx = CoverageIndex(d, covOff, seq[pos]);
		if (coverIdx < 0) return 0;

		if (fmt == 1)
		{
			// Format 1: deltaGlyphId als int16, mod 65536.
			short delta = (short)ReadUInt16BE(d, t + 4);
			// The result wraps into 16 bits: glyph 10 with delta -3 gives 7, and glyph 65535 with
			// delta 2 gives 65537 & 0xFFFF = 1.
			seq[pos] = (seq[pos] + delta) & 0xFFFF;
			return 1;
		}

		if (fmt == 2)
		{
			// Format 2: glyphCount + explizites Ersatzarray.
			ushort count = ReadUInt16BE(d, t + 4);
			// A coverage index with no matching replacement entry leaves the glyph unchanged.
			if (coverIdx >= count) return 0;
			seq[pos] = ReadUInt16BE(d, t + 6 + coverIdx * 2);
			return 1;
		}

		return 0;
	}

	// ---------------------------------------------------------------
	// (i) GSUB Type 2 — MultipleSubst
	// ---------------------------------------------------------------

	private int ApplyMultiple(
		ReadOnlySpan<byte> d,
		int t,
		List<int> seq,
		int pos)
	{
		// Only format 1 is handled; any other format reads as not applicable.
		if (ReadUInt16BE(d, t) != 1) return 0;
		int coverOff = t + ReadUInt16BE(d, t + 2);
		int coverIdx = CoverageIndex(d, coverOff, seq[pos]);
		if (coverIdx < 0) return 0;

		ushort seqCount = ReadUInt16BE(d, t + 4);
		if (coverIdx >= seqCount) return 0;

		// Sequence-table offsets are relative to the subtable, one offset per coverage index.
		int seqTableOff = t + ReadUInt16BE(d, t + 6 + coverIdx * 2);
		ushort outCount = ReadUInt16BE(d, seqTableOff);

		// Sicherung: die erweiterte Sequenz darf die Kapazität nicht überschreiten.
		if (seq.Count - 1 + outCount > MaxGlyphRun) return 0;

		// With an outCount of 0 the glyph is deleted.
		var outGlyphs = new int[outCount];
		for (int i = 0; i < outCount; i++)
			outGlyphs[i] = ReadUInt16BE(d, seqTableOff + 2 + i * 2);

		// Replaces the source glyph in place, so the glyphs after it shift right by outCount - 1.
		seq.RemoveAt(pos);
		seq.InsertRange(pos, outGlyphs);

		// Clusterduplikation: jeder ersetzende Glyph erbt den
		// Clusterindex des Eingabeglyphen.
		if (verlauf != null)
		{
			// The cluster list has not been edited yet at this point, so pos still names the
			// source glyph's own cluster.
			int sourceCluster = verlauf[pos];
			verlauf.RemoveAt(pos);
			var inherited = new int[outCount];
			Array.Fill(inherited, sourceCluster);
			verlauf.InsertRange(pos, inherited);
		}

		// ApplyLookup advances past the inserted glyphs, so the replacements are not run through
		// the same lookup again; a deletion returns 0, and ApplyLookup then stays at pos.
		return outCount;
	}

	// ---------------------------------------------------------------
	// (ii) GSUB Type 4 — LigatureSubst
	// ---------------------------------------------------------------

	private int ApplyLigature(
		ReadOnlySpan<byte> d,
		int t,
		List<int> seq,
		int pos)
	{
		// Only format 1 is handled.
		if (ReadUInt16BE(d, t) != 1) return 0;

		int covOff = t + ReadUInt16BE(d, t + 2);
		int coverIdx = CoverageIndex(d, covOff, seq[pos]);
		if (coverIdx < 0) return 0;

		ushort setCount = ReadUInt16BE(d, t + 4);
		if (coverIdx >= setCount) return 0;

		// Ligature-set offsets are relative to the subtable; each set holds the ligatures that
		// begin with the covered glyph, and they are tried in stored order.
		int setOff = t + ReadUInt16BE(d, t + 6 + coverIdx * 2);
		ushort ligCount = ReadUInt16BE(d, setOff);

		for (int li = 0; li < ligCount; li++)
		{
			int ligOff = setOff + ReadUInt16BE(d, setOff + 2 + li * 2);
			ushort ligGlyph = ReadUInt16BE(d, ligOff);
			ushort compCount = ReadUInt16BE(d, ligOff + 2); // enthält den ersten Glyph

			// compCount counts the first glyph too, so a ligature whose length runs past the end
			// of the sequence is skipped.
			if (compCount < 1 || pos + compCount > seq.Count) continue;

			// Vergleiche die Positionen pos+1 .. pos+compCount-1 mit
			// componentGlyphIDs[0 .. compCount-2].
			bool match = true;
			// For example, a ligature of three glyphs compares seq[pos + 1] and seq[pos + 2] with
			// the two stored components; the first glyph was already matched by coverage.
			for (int j = 1; j < compCount; j++)
			{
				ushort expected = ReadUInt16BE(d, ligOff + 4 + (j - 1) * 2);
				if (seq[pos + j] != expected)
				{
					match = false;
					break;
				}
			}
			if (!match) continue;

			// Clusterduplikation: die Ligatur erbt den
			// niedrigsten Clusterindex unter den ersetzten Komponenten.
			if (verlauf != null)
			{
				// For example, components with clusters [4, 5, 6] become one entry holding 4.
				int cluster = verlauf[pos];
				for (int j = 1; j < compCount; j++)
				{
					cluster = Math.Min(cluster, verlauf[pos + j]);
				}
				verlauf.RemoveRange(pos, compCount);
				verlauf.Insert(pos, cluster);
			}

			seq.RemoveRange(pos, compCount);
			seq.Insert(pos, ligGlyph);
			// The sequence shrank by compCount - 1, and returning 1 moves the scan past the new
			// ligature glyph.
			return 1;
		}

		return 0;
	}

	// ---------------------------------------------------------------
	// Typ 6 — ChainContextSubst (Formate 1, 2, 3)
	// ---------------------------------------------------------------

	private int ApplyChainContext(
		ReadOnlySpan<byte> d,
		int t,
		List<int> seq,
		int pos)
	{
		// The chained-context format decides how glyphs are matched: by glyph ids, by classes, or
		// by one coverage table per position.
		ushort fmt = ReadUInt16BE(d, t);
		return fmt switch
		{
			1 => ApplyChainFormat1(d, t, seq, pos),
			2 => ApplyChainFormat2(d, t, seq, pos),
			3 => ApplyChainFormat3(d, t, seq, pos),
			_ => 0
		};
	}

	// Format 1: ChainContextSubst-simple glyph-kontext.
	private int ApplyChainFormat1(
		ReadOnlySpan<byte> d,
		int t,
		List<int> seq,
		int pos)
	{
		// Format 1 rules are grouped into one rule set per coverage index of the first input
		// glyph.
		int covOff = t + ReadUInt16BE(d, t + 2);
		int coverIdx = CoverageIndex(d, covOff, seq[pos]);
		if (coverIdx < 0) return 0;

		ushort setCount = ReadUInt16BE(d, t + 4);
		if (coverIdx >= setCount) return 0;

		int setOff = t + ReadUInt16BE(d, t + 6 + coverIdx * 2);
		ushort ruleCount = ReadUInt16BE(d, setOff);

		for (int ri = 0; ri < ruleCount; ri++)
		{
			// Rule offsets are relative to the rule set; the rule fields follow one another, so
			// ruleOff is advanced past each array in turn.
			int ruleOff = setOff + ReadUInt16BE(d, setOff + 2 + ri * 2);
			ushort backCount = ReadUInt16BE(d, ruleOff);
			ruleOff += 2;
			// The backtrack array is stored nearest glyph first, matching the pos - 1 - i walk in
			// MatchGlyphContext.
			int[] backSeq = ReadGlyphArray(d, ruleOff, backCount);
			ruleOff += backCount * 2;

			ushort inputCount = ReadUInt16BE(d, ruleOff);
			ruleOff += 2;
			// inputCount includes the first glyph, which is not stored, so one fewer id is read;
			// an inputCount of 0 yields an empty array through ReadGlyphArray.
			int[] inputSeq = ReadGlyphArray(d, ruleOff, inputCount - 1);
			ruleOff += (inputCount - 1) * 2;

			ushort lookAheadCount = ReadUInt16BE(d, ruleOff);
			ruleOff += 2;
			int[] lookAheadSeq = ReadGlyphArray(d, ruleOff, lookAheadCount);
			ruleOff += lookAheadCount * 2;

			ushort substitutionCount = ReadUInt16BE(d, ruleOff);
			ruleOff += 2;

			// Once the arrays have been read, ruleOff points at the substitution records that
			// ApplyNestedLookups reads.
			if (!MatchGlyphContext(seq, pos, backSeq, inputSeq, lookAheadSeq)) continue;

			// Anwenden der geschachtelten Ersetzungen, danach rückt
			// der Cursor um die Eingabelänge vor.
			int countBefore = seq.Count;
			ApplyNestedLookups(d, ruleOff, substitutionCount, seq, pos);
			// The return value is the input length adjusted for the net change: three input glyphs
			// folded into one by a nested ligature give 3 + (-2) = 1, so the scan skips the
			// result.
			return Math.Max(0, inputCount + seq.Count - countBefore);
		}

		return 0;
	}

	// Format 2: ChainContextSubst-basierte Liste mit Glyphklassen.
	private int ApplyChainFormat2(
		ReadOnlySpan<byte> d,
		int t,
		List<int> seq,
		int pos)
	{
		int coverOff = t + ReadUInt16BE(d, t + 2);
		// Coverage only gates the first glyph; matching the rule itself is done by class.
		if (CoverageIndex(d, coverOff, seq[pos]) < 0) return 0;

		int backClsOff = t + ReadUInt16BE(d, t + 4);
		int inputClsOff = t + ReadUInt16BE(d, t + 6);
		int aheadClsOff = t + ReadUInt16BE(d, t + 8);
		ushort setCount = ReadUInt16BE(d, t + 10);

		// The first glyph's input class selects the rule set, and the classes stored in each rule
		// are then compared for the remaining positions.
		int inputClass = GlyphClass(d, inputClsOff, seq[pos]);
		if (inputClass >= setCount) return 0;

		// An offset of zero means there are no rules for this class.
		ushort setOff = ReadUInt16BE(d, t + 12 + inputClass * 2);
		if (setOff == 0) return 0;

		int bestSetOff = t + setOff;
		ushort ruleCount = ReadUInt16BE(d, bestSetOff);

		for (int ri = 0; ri < ruleCount; ri++)
		{
			int ruleOff = bestSetOff + ReadUInt16BE(d, bestSetOff + 2 + ri * 2);
			ushort backCount = ReadUInt16BE(d, ruleOff);
			ruleOff += 2;
			// The class arrays are read with the same 16-bit array reader as glyph ids, since they
			// use the same layout.
			int[] backClasses = ReadGlyphArray(d, ruleOff, backCount);
			ruleOff += backCount * 2;

			ushort inputCount = ReadUInt16BE(d, ruleOff);
			ruleOff += 2;
			int[] inputClasses = ReadGlyphArray(d, ruleOff, inputCount - 1);
			ruleOff += (inputCount - 1) * 2;

			ushort lookAheadCount = ReadUInt16BE(d, ruleOff);
			ruleOff += 2;
			int[] lookAheadClasses = ReadGlyphArray(d, ruleOff, lookAheadCount);
			ruleOff += lookAheadCount * 2;

			ushort substitutionCount = ReadUInt16BE(d, ruleOff);
			ruleOff += 2;

			if (!MatchClassContext(
				d, seq, pos,
				backClsOff, backClasses,
				inputClsOff, inputClasses,
				aheadClsOff, lookAheadClasses))
			{
				continue;
			}

			int countBefore = seq.Count;
			ApplyNestedLookups(d, ruleOff, substitutionCount, seq, pos);
			return Math.Max(0, inputCount + seq.Count - countBefore);
		}

		return 0;
	}

	// Format 3: ChainContextSubst mit einer Coverage-Tabelle pro Position.
	private int ApplyChainFormat3(
		ReadOnlySpan<byte> d,
		int t,
		List<int> seq,
		int pos)
	{
		// Format 3 has no rule sets; one chain of coverage tables follows the format word
		// directly.
		int off = t + 2;
		ushort backCount = ReadUInt16BE(d, off); off += 2;
		// ReadOffsetArray adds the subtable start, turning the stored offsets into absolute
		// positions.
		int[] backCovOffs = ReadOffsetArray(d, off, backCount, t); off += backCount * 2;

		ushort inputCount = ReadUInt16BE(d, off); off += 2;
		int[] inputCovOffs = ReadOffsetArray(d, off, inputCount, t); off += inputCount * 2;

		ushort lookAheadCount = ReadUInt16BE(d, off); off += 2;
		int[] lookAheadCovOffs = ReadOffsetArray(d, off, lookAheadCount, t); off += lookAheadCount * 2;

		ushort substitutionCount = ReadUInt16BE(d, off); off += 2;

		// Prüfüberlauf: Eingabeglyphen müssen existieren.
		if (pos + inputCount > seq.Count) return 0;

		// Unlike formats 1 and 2, the input coverage list includes the first glyph, so j = 0 tests
		// seq[pos].
		for (int j = 0; j < inputCount; j++)
		{
			if (CoverageIndex(d, inputCovOffs[j], seq[pos + j]) < 0)
				return 0;
		}

		// Backtrack coverages are stored nearest-first: index 0 tests the glyph just before pos.
		for (int j = 0; j < backCount; j++)
		{
			int bPos = pos - 1 - j;
			if (bPos < 0 || CoverageIndex(d, backCovOffs[j], seq[bPos]) < 0)
				return 0;
		}

		for (int j = 0; j < lookAheadCount; j++)
		{
			int aPos = pos + inputCount + j;
			if (aPos >= seq.Count || CoverageIndex(d, lookAheadCovOffs[j], seq[aPos]) < 0)
				return 0;
		}

		// The return value is derived the same way as in formats 1 and 2, from the input length
		// and the net change in length.
		int countBefore = seq.Count;
		ApplyNestedLookups(d, off, substitutionCount, seq, pos);
		return Math.Max(0, inputCount + seq.Count - countBefore);
	}

	// ---------------------------------------------------------------
	// Nested SubstLookupRecord-Anwendung
	// ---------------------------------------------------------------

	private void ApplyNestedLookups(
		ReadOnlySpan<byte> d,
		int recordsOff,
		int substitutionCount,
		List<int> seq,
		int pos)
	{
		// Rekursionsschutz
		if (nestingDepth >= MaxNestingDepth) return;
		// Because the depth is decremented in finally, an exception thrown from a nested lookup
		// cannot leave it raised for the rest of the call.
		nestingDepth++;
		try { ApplyNestedRecords(d, recordsOff, substitutionCount, seq, pos); }
		finally { nestingDepth--; }
	}

	private void ApplyNestedRecords(
		ReadOnlySpan<byte> d,
		int recordsOff,
		int count,
		List<int> seq,
		int pos)
	{
		// The budget is shared by the whole Substitute call across every lookup and nesting level,
		// so exhausting it stops nested substitutions everywhere.
		for (int ri = 0; ri < count && TryConsumeWork(); ri++)
		{
			// Each SubstLookupRecord is four bytes: a sequence index relative to pos, then a
			// lookup-list index.
			ushort seqIdx = ReadUInt16BE(d, recordsOff + ri * 4);
			ushort lookupIdx = ReadUInt16BE(d, recordsOff + ri * 4 + 2);
			// The index is resolved against the current sequence, so once an earlier record has
			// changed the length, later records address the modified sequence.
			int actualIdx = pos + seqIdx;

			// Records that point past the end of the sequence or the lookup list are skipped, not
			// treated as errors.
			if (actualIdx < 0 || actualIdx >= seq.Count) continue;
			if (lookupIdx >= lookupRecords.Length) continue;

			var lookup = lookupRecords[lookupIdx];
			foreach (int subTable in lookup.SubtableOffsets)
			{
				if (!TryConsumeWork()) return;
				int countBefore = seq.Count;
				// As in ApplyLookup, the first subtable that changes something ends the attempt
				// for this record.
				if (ApplySubtable(d, lookup.LookupType, subTable, seq, actualIdx) > 0
					|| seq.Count != countBefore)
					break;
			}
		}
	}

	// ---------------------------------------------------------------
	// Helpers zur Kontextübereinstimmung
	// ---------------------------------------------------------------

	/// <summary>Prüft Rückblick-, Eingabe- und Vorausschau-Glyphen.</summary>
	private bool MatchGlyphContext(
		List<int> seq,
		int pos,
		int[] backGlyphs,
		int[] inputGlyphs,
		int[] aheadGlyphs)
	{
		// The input array excludes the first glyph, so matching starts at pos + 1.
		if (pos + 1 + inputGlyphs.Length > seq.Count) return false;

		for (int i = 0; i < inputGlyphs.Length; i++)
			if (seq[pos + 1 + i] != inputGlyphs[i]) return false;

		// The backtrack walk goes leftward from pos - 1, and running out of glyphs counts as no
		// match.
		for (int i = 0; i < backGlyphs.Length; i++)
		{
			int p = pos - 1 - i;
			if (p < 0 || seq[p] != backGlyphs[i]) return false;
		}

		// Lookahead begins right after the last input glyph.
		int aheadStart = pos + inputGlyphs.Length + 1;
		for (int i = 0; i < aheadGlyphs.Length; i++)
		{
			int p = aheadStart + i;
			if (p >= seq.Count || seq[p] != aheadGlyphs[i]) return false;
		}

		return true;
	}

	/// <summary>
	/// Prüft Rückblick-, Eingabe- und Vorausschau-Klassen über ClassDef-Tabellen für Typ 6 Format 2.
	/// </summary>
	private static bool MatchClassContext(
		ReadOnlySpan<byte> d,
		List<int> seq,
		int pos,
		int backCls, int[] backClasses,
		int inputCls, int[] inputClasses,
		int aheadCls, int[] aheadClasses)
	{
		if (pos + 1 + inputClasses.Length > seq.Count) return false;

		// GlyphClass returns 0 for any glyph absent from the ClassDef, so a stored class of 0
		// matches every such glyph.
		for (int i = 0; i < inputClasses.Length; i++)
			if (GlyphClass(d, inputCls, seq[pos + 1 + i]) != inputClasses[i])
				return false;

		for (int i = 0; i < backClasses.Length; i++)
		{
			int p = pos - 1 - i;
			if (p < 0 || GlyphClass(d, backCls, seq[p]) != backClasses[i])
				return false;
		}

		int aheadStart = pos + inputClasses.Length + 1;
		for (int i = 0; i < aheadClasses.Length; i++)
		{
			int p = aheadStart + i;
			if (p >= seq.Count || GlyphClass(d, aheadCls, seq[p]) != aheadClasses[i])
				return false;
		}

		return true;
	}

	/// <summary>
	/// Liest ein Array von 16-Bit-Werten; ein negativer Zähler ergibt ein leeres Array.
	/// </summary>
	private static int[] ReadGlyphArray(
		ReadOnlySpan<byte> f,
		int off,
		int count)
	{
		// Negative counts come from a zero input count minus one in the chain readers.
		if (count < 0) return Array.Empty<int>();
		var arr = new int[count];
		for (int i = 0; i < count; i++)
			arr[i] = ReadUInt16BE(f, off + i * 2);
		return arr;
	}

	/// <summary>
	/// Liest 16-Bit-Offsets und addiert jeweils den Beginn der Untertabelle.
	/// </summary>
	private static int[] ReadOffsetArray(
		ReadOnlySpan<byte> d,
		int off,
		int m,
		int baseIdx)
	{
		// Every entry is offset by baseIdx, so the results index directly into the full font span.
		var arr = new int[m];
		for (int i = 0; i < m; i++)
			arr[i] = baseIdx + ReadUInt16BE(d, off + i * 2);
		return arr;
	}

	/// <summary>Liefert den Coverage-Index eines Glyphs oder -1.</summary>
	private static int CoverageIndex(ReadOnlySpan<byte> d, int offset, int glyph)
	{
		// Tables in an unknown format cover no glyphs.
		ushort fmt = ReadUInt16BE(d, offset);
		if (fmt == 1)
		{
			ushort glyphCount = ReadUInt16BE(d, offset + 2);
			for (int i = 0; i < glyphCount; i++)
				if (ReadUInt16BE(d, offset + 4 + i * 2) == glyph)
					return i;
		}
		else if (fmt == 2)
		{
			ushort rangeCount = ReadUInt16BE(d, offset + 2);
			for (int i = 0; i < rangeCount; i++)
			{
				int rec = offset + 4 + i * 6;
				int start = ReadUInt16BE(d, rec);
				int end = ReadUInt16BE(d, rec + 2);
				int cidx = ReadUInt16BE(d, rec + 4);
				// Format 2 counts from the range's start index: for a range of 100 to 110 with
				// start index 5, glyph 103 has coverage index 5 + 3 = 8.
				if (glyph >= start && glyph <= end)
					return cidx + (glyph - start);
			}
		}
		return -1;
	}

	/// <summary>ClassDef-Klasse für ein Glyph ermitteln.</summary>
	private static int GlyphClass(ReadOnlySpan<byte> d, int offset, int glyph)
	{
		// Both ClassDef formats are scanned without an index; the search is linear in the number
		// of glyphs or ranges.
		ushort fmt = ReadUInt16BE(d, offset);
		if (fmt == 1)
		{
			int startGlyph = ReadUInt16BE(d, offset + 2);
			ushort glyphCount = ReadUInt16BE(d, offset + 4);
			// For example, with a start glyph of 50 and a count of 3, glyphs 50 to 52 have stored
			// classes, and any glyph outside that range falls through to class 0.
			if (glyph >= startGlyph && glyph < startGlyph + glyphCount)
				return ReadUInt16BE(d, offset + 6 + (glyph - startGlyph) * 2);
		}
		else if (fmt == 2)
		{
			ushort rangeCount = ReadUInt16BE(d, offset + 2);
			for (int i = 0; i < rangeCount; i++)
			{
				int rec = offset + 4 + i * 6;
				int start = ReadUInt16BE(d, rec);
				int end = ReadUInt16BE(d, rec + 2);
				if (glyph >= start && glyph <= end)
					return ReadUInt16BE(d, rec + 4);
			}
		}
		// A glyph found nowhere, or a table in an unknown format, gets class 0.
		return 0;
	}

	// ---------------------------------------------------------------
	// GSUB-Parser
	// ---------------------------------------------------------------

	/// <summary>
	/// Parst die GSUB-Tabelle einer TrueType-Schriftart.
	/// </summary>
	/// <returns><c>null</c>, wenn keine nutzbare GSUB-Tabelle vorhanden ist.</returns>
	public static GsubSubstituter? Load(TrueTypeFont font)
	{
		// Offsets reported by TryGetTable are used as positions in this array, and the substituter
		// keeps this array for all later reads.
		byte[] bytes = font.Bytes.ToArray();
		var d = bytes.AsSpan();

		try
		{
			// A font without a GSUB table yields null, and callers treat null as having no
			// substitutions.
			if (!font.TryGetTable("GSUB", out int table, out _) || table < 0)
				return null;

			// The feature-list offset sits at +6 and the lookup-list offset at +8 of the header;
			// the script list is not read, so features of every script and language end up in one
			// map.
			int featureList = table + ReadUInt16BE(d, table + 6);
			int lookupList = table + ReadUInt16BE(d, table + 8);

			// Parst Look-Ups
			ushort lookupCount = ReadUInt16BE(d, lookupList);
			var lookups = new LookupRecord[lookupCount];
			int totalSubTables = 0;
			for (int i = 0; i < lookupCount; i++)
			{
				int lookupOff = lookupList + ReadUInt16BE(d, lookupList + 2 + i * 2);
				ushort lookupType = ReadUInt16BE(d, lookupOff);
				// The subtable count sits at +4; the subtable offsets follow at +6.
				ushort subTableCount = ReadUInt16BE(d, lookupOff + 4);
				// The cap applies to the running total over all lookups, and exceeding it rejects
				// the whole table.
				if ((totalSubTables += subTableCount) > MaxGlyphRun)
					return null;
				var subOffs = new List<int>(subTableCount);
				ushort effectiveType = lookupType;
				for (int s = 0; s < subTableCount; s++)
				{
					int so = lookupOff + ReadUInt16BE(d, lookupOff + 6 + s * 2);
					// A type-7 wrapper stores the real lookup type at +2 and a 32-bit offset at
					// +4, measured from the wrapper itself.
					if (lookupType == 7)
					{
						// Extension-Lookup: echten Typ und Offset übernehmen
						effectiveType = ReadUInt16BE(d, so + 2);
						subOffs.Add(so + (int)ReadUInt32BE(d, so + 4));
					}
					else
					{
						subOffs.Add(so);
					}
				}
				// A lookup keeps a single type; for extension lookups it is the type read from its
				// last subtable.
				lookups[i] = new LookupRecord(effectiveType, subOffs.ToArray());
			}

			// Parst die Feature-Liste
			var features = new Dictionary<string, int[]>();
			int featureCount = ReadUInt16BE(d, featureList);
			int entriesTotal = 0;
			for (int f = 0; f < featureCount; f++)
			{
				// Each feature record is six bytes: a four-byte ASCII tag followed by a 16-bit
				// offset to the feature table.
				int fRecOff = featureList + 2 + f * 6;
				string tag = Encoding.ASCII.GetString(
					d.Slice(fRecOff, 4));
				int featureOff = featureList + ReadUInt16BE(d, fRecOff + 4);
				// The lookup index count sits at +2 of the feature table, and the indices follow
				// from +4.
				ushort redirCount = ReadUInt16BE(d, featureOff + 2);
				// The cap counts lookup indices over all features; exceeding it rejects the whole
				// table.
				if ((entriesTotal += redirCount) > 65536)
					return null;
				var idxList = new List<int>(redirCount);
				for (int i = 0; i < redirCount; i++)
					idxList.Add(
						ReadUInt16BE(d, featureOff + 4 + i * 2));
				if (features.TryGetValue(tag, out var existing))
				{
					// Doppelte Feature-Tags: Lookup-Indizes vereinigen statt überschreiben.
					var merged = new SortedSet<int>(existing);
					// For example, an existing [3, 9] merged with [1, 3] becomes [1, 3, 9].
					merged.UnionWith(idxList);
					features[tag] = merged.ToArray();
				}
				else
				{
					features[tag] = idxList.ToArray();
				}
			}

			// A table with no features or no lookups gives null, so callers treat an empty GSUB
			// the same as a missing one.
			var result = new GsubSubstituter(bytes, lookups, features);
			return result.HasLookups ? result : null;
		}
		catch (Exception ex) when (ex is ArgumentException
									 or IndexOutOfRangeException
									 or InvalidOperationException)
		{
			// Beschädigte Tabellen werden ignoriert.
			return null;
		}
	}

	// ---------------------------------------------------------------
	// Big-Endian-Helfer & Lookup-Eintrag
	// ---------------------------------------------------------------
	private static ushort ReadUInt16BE(ReadOnlySpan<byte> f, int g) =>
		BinaryPrimitives.ReadUInt16BigEndian(f.Slice(g));

	/// <summary>
	/// Used only for the 32-bit offsets inside extension subtables.
	/// </summary>
	private static uint ReadUInt32BE(ReadOnlySpan<byte> f, int g) =>
		BinaryPrimitives.ReadUInt32BigEndian(f.Slice(g));

	/// <summary>
	/// LookupType already has extension wrappers resolved, and SubtableOffsets are absolute
	/// positions in the font bytes.
	/// </summary>
	private readonly record struct LookupRecord(int LookupType, int[] SubtableOffsets);
}
