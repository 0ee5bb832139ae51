/*
 * Reads a font's positioning data once and then applies selected features to glyph sequences. Load
 * copies the font bytes, resolves every lookup's subtable offsets, builds a tag-to-lookup-index
 * map and reads the glyph classes; ApplyFeaturesWithAdvanceMode then runs each chosen lookup over
 * every position. The per-type helpers rewrite offsets and advances in place in the working array.
 * The fields _offsetsRelativeToBase, _stepCount, _recursionDepth and _matchLength carry state for
 * one call, so calls on one instance must not overlap. Out-of-range reads surface as exceptions,
 * which are caught per lookup or for the whole load.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlnoTo.Fonts;
using AlnoTo.Text.Satz;

namespace FontShaping2;

/// <summary>
/// Applies the positioning lookups a font declares for the requested features to a glyph sequence:
/// single adjustments, mark-to-base and mark-to-mark attachment, and chained contexts.
/// </summary>
internal sealed partial class LayoutShaper
{
	/// <summary>A copy of the font's bytes; all table offsets point into it.</summary>
	private readonly byte[] _data;
	/// <summary>
	/// Lookups by their lookup-list index, each holding a type and absolute subtable offsets into
	/// _data.
	/// </summary>
	private readonly Lookup[] _lookups;

	/// <summary>
	/// Feature tag to a sorted, duplicate-free array of lookup indices; a tag seen in several
	/// feature records holds the union.
	/// </summary>
	private readonly Dictionary<string, int[]> _featureLookups;

	/// <summary>The font's declared glyph classes (GDEF GlyphClassDef), by glyph id. Class 3 marks a mark glyph.</summary>
	private readonly IReadOnlyDictionary<int, int> _glyphClasses;

	/// <summary>
	/// Deepest nesting of chained-context lookups; at this depth a match still counts but its
	/// nested lookups are skipped.
	/// </summary>
	internal const int MaxRecursionDepth = 16;
	/// <summary>
	/// Limits on glyph-class entries, lookup subtables, feature lookup indices and nested lookup
	/// steps, so a malformed font cannot make loading or shaping run unbounded.
	/// </summary>
	internal const int MaxClassEntries = 65536;
	internal const int MaxSubtableCount = 65536;
	internal const int MaxGlyphRangeCount = 65536;
	internal const int MaxLookupSteps = 1048576;

	/// <summary>
	/// Per-call state: nesting depth, steps used by nested lookup records, the mark offset mode,
	/// and how many glyphs the last matching subtable covered.
	/// </summary>
	private int _recursionDepth;
	private int _stepCount;
	private bool _offsetsRelativeToBase;
	private int _matchLength;

	/// <summary>
	/// Steps used by the most recent apply call; it is reset at the start of each call.
	/// </summary>
	internal int CurrentStepCount
	{
		get
		{
			return this._stepCount;
		}
	}

	/// <summary>
	/// Only nested lookup records spend steps, so when the budget runs out the outer per-position
	/// loop still runs but no further nested lookups apply.
	/// </summary>
	private bool TryConsumeStep()
	{
		if (this._stepCount >= MaxLookupSteps)
		{
			return false;
		}
		this._stepCount++;
		return true;
	}

	private LayoutShaper(byte[] data, Lookup[] lookups, Dictionary<string, int[]> featureLookups, IReadOnlyDictionary<int, int> glyphClasses)
	{
		this._data = data;
		this._lookups = lookups;
		this._featureLookups = featureLookups;
		this._glyphClasses = glyphClasses;
	}

	/// <summary>
	/// True only when at least one feature and at least one lookup were read; Load returns null
	/// otherwise.
	/// </summary>
	public bool HasLookups
	{
		get
		{
			return this._featureLookups.Count > 0 && this._lookups.Length != 0;
		}
	}

	public ShapedGlyph[] ApplyFeatures(IReadOnlyList<ShapedGlyph> glyphs, params string[] featureTags)
	{
		return this.ApplyFeaturesWithAdvanceMode(glyphs, false, featureTags);
	}

	/// <summary>Runs every lookup of the given features, in lookup-list order, over a copy of the glyphs.
	/// With <paramref name="offsetsRelativeToBase"/> a mark's offset is measured from its base instead of
	/// from its own pen position.</summary>
	public ShapedGlyph[] ApplyFeaturesWithAdvanceMode(IReadOnlyList<ShapedGlyph> glyphs, bool offsetsRelativeToBase, params string[] featureTags)
	{
		// Both values are set per call, so the step budget covers one call, not the shaper's
		// lifetime.
		this._offsetsRelativeToBase = offsetsRelativeToBase;
		this._stepCount = 0;
		ShapedGlyph[] seq = new ShapedGlyph[glyphs.Count];
		for (int i = 0; i < glyphs.Count; i++)
		{
			seq[i] = glyphs[i];
		}

		// A sorted set applies each lookup at most once and in lookup-list order, whatever order
		// the tags are given in.
		SortedSet<int> lookupIndices = new SortedSet<int>();
		foreach (string tag in featureTags)
		{
			if (this._featureLookups.TryGetValue(tag, out int[] indices))
			{
				foreach (int index in indices)
				{
					lookupIndices.Add(index);
				}
			}
		}

		ReadOnlySpan<byte> data = this._data;
		foreach (int lookupIndex in lookupIndices)
		{
			// A bad offset stops only this lookup; changes it already made to seq stay, and the
			// next lookup still runs.
			try
			{
				this.ApplyLookup(data, lookupIndex, seq);
			}
			catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException || ex is InvalidOperationException)
			{
				// Keeps the next lookup starting from depth zero after an unwound nested call.
				this._recursionDepth = 0;
			}
		}
		return seq;
	}

	private bool IsMark(int glyph)
	{
		return this._glyphClasses.TryGetValue(glyph, out int glyphClass) && glyphClass == 3;
	}

	private void ApplyLookup(ReadOnlySpan<byte> data, int lookupIndex, ShapedGlyph[] seq)
	{
		if (lookupIndex < 0 || lookupIndex >= this._lookups.Length)
		{
			return;
		}
		Lookup lookup = this._lookups[lookupIndex];
		// For each position the first subtable that applies wins; a match then skips the rest of
		// the glyphs it covered. Example: a chained match of three input glyphs at i=2 sets
		// _matchLength to 3, so i becomes 4 and the loop goes on at 5.
		for (int i = 0; i < seq.Length; i++)
		{
			foreach (int subtable in lookup.SubtableOffsets)
			{
				// Reset before each subtable, since only chained contexts set it to more than one.
				this._matchLength = 1;
				if (this.ApplySubtable(data, lookup.LookupType, subtable, seq, i))
				{
					i += this._matchLength - 1;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Format 1 uses one value record for every covered glyph; format 2 picks the record by
	/// coverage index, each record sized by the set bits of valueFormat.
	/// </summary>
	private static bool ApplySingleAdjustment(ReadOnlySpan<byte> data, int offset, ShapedGlyph[] seq, int index)
	{
		ushort format = ReadUInt16(data, offset);
		int coverageIndex = CoverageIndex(data, offset + ReadUInt16(data, offset + 2), seq[index].Glyph);
		if (coverageIndex < 0)
		{
			return false;
		}
		ushort valueFormat = ReadUInt16(data, offset + 4);
		if (format == 1)
		{
			ApplyValueRecord(data, offset + 6, valueFormat, seq, index);
			return true;
		}
		if (format == 2)
		{
			ushort valueCount = ReadUInt16(data, offset + 6);
			if (coverageIndex >= valueCount)
			{
				return false;
			}
			int recordSize = ValueRecordSize(valueFormat);
			ApplyValueRecord(data, offset + 8 + coverageIndex * recordSize, valueFormat, seq, index);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Attaches a mark to the nearest preceding non-mark glyph. Glyphs with no stored class count
	/// as non-marks here.
	/// </summary>
	private bool ApplyMarkToBase(ReadOnlySpan<byte> data, int offset, ShapedGlyph[] seq, int index)
	{
		if (ReadUInt16(data, offset) != 1 || !this.IsMark(seq[index].Glyph))
		{
			return false;
		}
		int markCoverageIndex = CoverageIndex(data, offset + ReadUInt16(data, offset + 2), seq[index].Glyph);
		if (markCoverageIndex < 0)
		{
			return false;
		}

		int baseIndex = -1;
		for (int i = index - 1; i >= 0; i--)
		{
			if (!this.IsMark(seq[i].Glyph))
			{
				baseIndex = i;
				break;
			}
		}
		if (baseIndex < 0)
		{
			return false;
		}

		int baseCoverageIndex = CoverageIndex(data, offset + ReadUInt16(data, offset + 4), seq[baseIndex].Glyph);
		if (baseCoverageIndex < 0)
		{
			return false;
		}
		ushort classCount = ReadUInt16(data, offset + 6);
		int markArray = offset + ReadUInt16(data, offset + 8);
		int baseArray = offset + ReadUInt16(data, offset + 10);
		// Mark records are four bytes (class, anchor offset) after a two-byte count; base records
		// hold one two-byte anchor offset per class. Example: base coverage index 2 with 3 classes
		// gives baseArray + 2 + 12.
		int markRecord = markArray + 2 + markCoverageIndex * 4;
		ushort markClass = ReadUInt16(data, markRecord);
		ushort markAnchorOffset = ReadUInt16(data, markRecord + 2);
		if (markAnchorOffset == 0 || markClass >= classCount)
		{
			return false;
		}
		(int markX, int markY) = ReadAnchor(data, markArray + markAnchorOffset);
		int baseRecord = baseArray + 2 + baseCoverageIndex * classCount * 2;
		ushort baseAnchorOffset = ReadUInt16(data, baseRecord + markClass * 2);
		if (baseAnchorOffset == 0)
		{
			return false;
		}
		(int baseX, int baseY) = ReadAnchor(data, baseArray + baseAnchorOffset);

		// Unless offsets are relative to the base, the advances from the base up to the mark are
		// subtracted, so the offset counts from the mark's own pen position.
		int advance = 0;
		if (!this._offsetsRelativeToBase)
		{
			for (int i = baseIndex; i < index; i++)
			{
				advance += seq[i].XAdvance;
			}
		}
		// The offset is replaced, not added to. Example: base advance 600, base anchor (300, 500),
		// mark anchor (50, 0) gives XOffset 300 - 50 - 600 = -350 and YOffset 500.
		ShapedGlyph mark = seq[index];
		mark.XOffset = baseX - markX - advance;
		mark.YOffset = baseY - markY;
		seq[index] = mark;
		return true;
	}

	/// <summary>
	/// Attaches a mark only to the glyph directly before it, and both must be marks.
	/// </summary>
	private bool ApplyMarkToMark(ReadOnlySpan<byte> data, int offset, ShapedGlyph[] seq, int index)
	{
		if (ReadUInt16(data, offset) != 1 || index == 0 || !this.IsMark(seq[index].Glyph) || !this.IsMark(seq[index - 1].Glyph))
		{
			return false;
		}
		int markCoverageIndex = CoverageIndex(data, offset + ReadUInt16(data, offset + 2), seq[index].Glyph);
		int previousCoverageIndex = CoverageIndex(data, offset + ReadUInt16(data, offset + 4), seq[index - 1].Glyph);
		if (markCoverageIndex < 0 || previousCoverageIndex < 0)
		{
			return false;
		}
		ushort classCount = ReadUInt16(data, offset + 6);
		int markArray = offset + ReadUInt16(data, offset + 8);
		int previousArray = offset + ReadUInt16(data, offset + 10);
		int markRecord = markArray + 2 + markCoverageIndex * 4;
		ushort markClass = ReadUInt16(data, markRecord);
		ushort markAnchorOffset = ReadUInt16(data, markRecord + 2);
		if (markAnchorOffset == 0 || markClass >= classCount)
		{
			return false;
		}
		(int markX, int markY) = ReadAnchor(data, markArray + markAnchorOffset);
		int previousRecord = previousArray + 2 + previousCoverageIndex * classCount * 2;
		ushort previousAnchorOffset = ReadUInt16(data, previousRecord + markClass * 2);
		if (previousAnchorOffset == 0)
		{
			return false;
		}
		(int previousX, int previousY) = ReadAnchor(data, previousArray + previousAnchorOffset);

		// Builds on the previous mark's offset and takes away its advance; this path ignores
		// _offsetsRelativeToBase. Example: previous XOffset -350, advance 0, anchors 60 and 40
		// give -330.
		ShapedGlyph previous = seq[index - 1];
		ShapedGlyph mark = seq[index];
		mark.XOffset = previous.XOffset + (previousX - markX) - seq[index - 1].XAdvance;
		mark.YOffset = previous.YOffset + (previousY - markY);
		seq[index] = mark;
		return true;
	}

	/// <summary>
	/// Only format 3 is handled, where each backtrack, input and lookahead position has its own
	/// coverage table.
	/// </summary>
	private bool ApplyChainedContext(ReadOnlySpan<byte> data, int offset, ShapedGlyph[] seq, int index)
	{
		if (ReadUInt16(data, offset) != 3)
		{
			return false;
		}
		int position = offset + 2;
		ushort backtrackCount = ReadUInt16(data, position);
		position += 2;
		int[] backtrackCoverages = ReadOffsets(data, position, backtrackCount, offset);
		position += backtrackCount * 2;
		ushort inputCount = ReadUInt16(data, position);
		position += 2;
		int[] inputCoverages = ReadOffsets(data, position, inputCount, offset);
		position += inputCount * 2;
		ushort lookaheadCount = ReadUInt16(data, position);
		position += 2;
		int[] lookaheadCoverages = ReadOffsets(data, position, lookaheadCount, offset);
		position += lookaheadCount * 2;
		ushort lookupRecordCount = ReadUInt16(data, position);
		position += 2;

		// The input run must fit starting at index; backtrack and lookahead are checked only after
		// every input glyph matches.
		if (index + inputCount > seq.Length)
		{
			return false;
		}
		for (int i = 0; i < inputCount; i++)
		{
			if (CoverageIndex(data, inputCoverages[i], seq[index + i].Glyph) < 0)
			{
				return false;
			}
		}
		// The first backtrack coverage tests the glyph just before index, and later ones go
		// further back.
		for (int i = 0; i < backtrackCount; i++)
		{
			int target = index - 1 - i;
			if (target < 0 || CoverageIndex(data, backtrackCoverages[i], seq[target].Glyph) < 0)
			{
				return false;
			}
		}
		for (int i = 0; i < lookaheadCount; i++)
		{
			int target = index + inputCount + i;
			if (target >= seq.Length || CoverageIndex(data, lookaheadCoverages[i], seq[target].Glyph) < 0)
			{
				return false;
			}
		}

		// At the depth limit the match is reported and its glyphs are skipped, but its nested
		// lookups do not run.
		if (this._recursionDepth >= MaxRecursionDepth)
		{
			this._matchLength = Math.Max(1, (int)inputCount);
			return true;
		}
		this._recursionDepth++;
		try
		{
			this.ApplyLookupRecords(data, position, lookupRecordCount, seq, index);
		}
		finally
		{
			this._recursionDepth--;
		}
		// A zero input count still covers one glyph, so ApplyLookup always advances.
		this._matchLength = Math.Max(1, (int)inputCount);
		return true;
	}

	/// <summary>
	/// Each record gives a position relative to index and a lookup index; that lookup runs only at
	/// that position, and its first applying subtable wins. Records and subtables both spend the
	/// shared step budget.
	/// </summary>
	private void ApplyLookupRecords(ReadOnlySpan<byte> data, int offset, int count, ShapedGlyph[] seq, int index)
	{
		for (int i = 0; i < count && this.TryConsumeStep(); i++)
		{
			ushort sequenceIndex = ReadUInt16(data, offset + i * 4);
			ushort lookupIndex = ReadUInt16(data, offset + i * 4 + 2);
			int target = index + sequenceIndex;
			if (target >= 0 && target < seq.Length && lookupIndex < this._lookups.Length)
			{
				Lookup lookup = this._lookups[lookupIndex];
				foreach (int subtable in lookup.SubtableOffsets)
				{
					if (!this.TryConsumeStep())
					{
						return;
					}
					if (this.ApplySubtable(data, lookup.LookupType, subtable, seq, target))
					{
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Reads only the first three value-format fields as signed 16-bit values and adds them to what
	/// the glyph already has; fields for other bits are neither read nor applied.
	/// </summary>
	private static void ApplyValueRecord(ReadOnlySpan<byte> data, int offset, int valueFormat, ShapedGlyph[] seq, int index)
	{
		int position = offset;
		int xPlacement = 0;
		int yPlacement = 0;
		int xAdvance = 0;
		if ((valueFormat & 1) != 0)
		{
			xPlacement = (short)ReadUInt16(data, position);
			position += 2;
		}
		if ((valueFormat & 2) != 0)
		{
			yPlacement = (short)ReadUInt16(data, position);
			position += 2;
		}
		if ((valueFormat & 4) != 0)
		{
			xAdvance = (short)ReadUInt16(data, position);
			position += 2;
		}
		ShapedGlyph glyph = seq[index];
		glyph.XOffset = seq[index].XOffset + xPlacement;
		glyph.YOffset = seq[index].YOffset + yPlacement;
		glyph.XAdvance = seq[index].XAdvance + xAdvance;
		seq[index] = glyph;
	}

	/// <summary>
	/// Counts every set bit, including fields not applied, so format 2 steps over whole records.
	/// Example: format 5 has two bits and gives 4 bytes.
	/// </summary>
	private static int ValueRecordSize(int valueFormat)
	{
		int fields = 0;
		for (int bit = 0; bit < 16; bit++)
		{
			if ((valueFormat & 1 << bit) != 0)
			{
				fields++;
			}
		}
		return fields * 2;
	}

	/// <summary>
	/// Skips the anchor's format field and reads X at +2 and Y at +4 as signed values.
	/// </summary>
	private static (int X, int Y) ReadAnchor(ReadOnlySpan<byte> data, int offset)
	{
		return ((short)ReadUInt16(data, offset + 2), (short)ReadUInt16(data, offset + 4));
	}

	/// <summary>
	/// Offsets are stored relative to baseOffset, the subtable start, and returned as absolute
	/// positions.
	/// </summary>
	private static int[] ReadOffsets(ReadOnlySpan<byte> data, int position, int count, int baseOffset)
	{
		int[] offsets = new int[count];
		for (int i = 0; i < count; i++)
		{
			offsets[i] = baseOffset + ReadUInt16(data, position + i * 2);
		}
		return offsets;
	}

	/// <summary>
	/// Format 1 scans the glyph list in order; format 2 maps a glyph inside a range to its start
	/// index plus the distance. Example: range 10 to 20 with start index 5 maps glyph 13 to 8. Any
	/// other format or a miss gives -1.
	/// </summary>
	private static int CoverageIndex(ReadOnlySpan<byte> data, int offset, int glyph)
	{
		ushort format = ReadUInt16(data, offset);
		if (format == 1)
		{
			ushort glyphCount = ReadUInt16(data, offset + 2);
			for (int i = 0; i < glyphCount; i++)
			{
				if (ReadUInt16(data, offset + 4 + i * 2) == glyph)
				{
					return i;
				}
			}
		}
		else if (format == 2)
		{
			ushort rangeCount = ReadUInt16(data, offset + 2);
			for (int i = 0; i < rangeCount; i++)
			{
				int record = offset + 4 + i * 6;
				int start = ReadUInt16(data, record);
				int end = ReadUInt16(data, record + 2);
				int startCoverageIndex = ReadUInt16(data, record + 4);
				if (glyph >= start && glyph <= end)
				{
					return startCoverageIndex + (glyph - start);
				}
			}
		}
		return -1;
	}

	/// <summary>Reads the font's positioning lookups and features, or returns <c>null</c> if the font has none
	/// or its tables cannot be read.</summary>
	public static LayoutShaper Load(TrueTypeFont font)
	{
		ReadOnlyMemory<byte> bytes = font.Bytes;
		// The bytes are copied so the shaper keeps its own array for later offset reads.
		byte[] data = bytes.ToArray();
		ReadOnlySpan<byte> span = data;
		try
		{
			if (!font.TryGetTable(Texts.StringTable.StringAt40(), out int table, out _) || table < 0)
			{
				return null;
			}
			// The feature and lookup lists are at offsets +6 and +8 from the table's start.
			int featureList = table + ReadUInt16(span, table + 6);
			int lookupList = table + ReadUInt16(span, table + 8);

			ushort lookupCount = ReadUInt16(span, lookupList);
			Lookup[] lookups = new Lookup[lookupCount];
			int totalSubtables = 0;
			for (int i = 0; i < lookupCount; i++)
			{
				int lookupOffset = lookupList + ReadUInt16(span, lookupList + 2 + i * 2);
				ushort lookupType = ReadUInt16(span, lookupOffset);
				ushort subtableCount = ReadUInt16(span, lookupOffset + 4);
				// The running total is checked before any subtable of this lookup is read, and
				// going over the limit rejects the whole font.
				if ((totalSubtables += subtableCount) > MaxSubtableCount)
				{
					return null;
				}
				List<int> subtables = new List<int>(subtableCount);
				ushort effectiveType = lookupType;
				for (int k = 0; k < subtableCount; k++)
				{
					int subtable = lookupOffset + ReadUInt16(span, lookupOffset + 6 + k * 2);
					// For type 9 the subtable only points onward: the real type is at +2 and a
					// 32-bit offset at +4. The lookup keeps the type from its last subtable.
					if (lookupType == 9)
					{
						effectiveType = ReadUInt16(span, subtable + 2);
						subtables.Add(subtable + (int)ReadUInt32(span, subtable + 4));
					}
					else
					{
						subtables.Add(subtable);
					}
				}
				lookups[i] = new Lookup(effectiveType, subtables.ToArray());
			}

			Dictionary<string, int[]> featureLookups = new Dictionary<string, int[]>();
			ushort featureCount = ReadUInt16(span, featureList);
			int totalIndices = 0;
			for (int i = 0; i < featureCount; i++)
			{
				int record = featureList + 2 + i * 6;
				string tag = Encoding.ASCII.GetString(span.Slice(record, 4));
				int feature = featureList + ReadUInt16(span, record + 4);
				ushort indexCount = ReadUInt16(span, feature + 2);
				// The total number of lookup indices across all features is capped, and going over
				// the limit rejects the whole font.
				if ((totalIndices += indexCount) > MaxGlyphRangeCount)
				{
					return null;
				}
				List<int> indices = new List<int>(indexCount);
				for (int k = 0; k < indexCount; k++)
				{
					indices.Add(ReadUInt16(span, feature + 4 + k * 2));
				}
				if (featureLookups.TryGetValue(tag, out int[] existing))
				{
					SortedSet<int> merged = new SortedSet<int>(existing);
					merged.UnionWith(indices);
					featureLookups[tag] = merged.ToArray();
				}
				else
				{
					featureLookups[tag] = indices.ToArray();
				}
			}

			IReadOnlyDictionary<int, int> glyphClasses = ReadGlyphClasses(span, font);
			LayoutShaper shaper = new LayoutShaper(data, lookups, featureLookups, glyphClasses);
			// A font that parses but has no features or no lookups gives null, the same as a
			// failed read.
			return shaper.HasLookups ? shaper : null;
		}
		catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException || ex is InvalidOperationException)
		{
			return null;
		}
	}

	/// <summary>
	/// Malformed data ends the read early; entries stored before the error are kept and returned.
	/// </summary>
	internal static IReadOnlyDictionary<int, int> ReadGlyphClasses(ReadOnlySpan<byte> data, TrueTypeFont font)
	{
		Dictionary<int, int> classes = new Dictionary<int, int>();
		try
		{
			if (!font.TryGetTable(Texts.StringTable.StringAt41(), out int table, out _) || table < 0)
			{
				return classes;
			}
			// A class-definition offset of zero means no classes, so an empty map is returned.
			ushort classDefOffset = ReadUInt16(data, table + 4);
			if (classDefOffset == 0)
			{
				return classes;
			}
			ReadClassDef(data, table + classDefOffset, classes);
		}
		catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException || ex is InvalidOperationException)
		{
		}
		return classes;
	}

	/// <summary>
	/// Class 0 is never stored, so a lookup miss means class 0. Later entries for the same glyph
	/// overwrite earlier ones.
	/// </summary>
	private static void ReadClassDef(ReadOnlySpan<byte> data, int offset, Dictionary<int, int> classes)
	{
		ushort format = ReadUInt16(data, offset);
		if (format == 1)
		{
			int startGlyph = ReadUInt16(data, offset + 2);
			ushort glyphCount = ReadUInt16(data, offset + 4);
			for (int i = 0; i < glyphCount; i++)
			{
				ushort glyphClass = ReadUInt16(data, offset + 6 + i * 2);
				if (glyphClass != 0)
				{
					classes[startGlyph + i] = glyphClass;
				}
			}
			return;
		}
		if (format == 2)
		{
			ushort rangeCount = ReadUInt16(data, offset + 2);
			int total = 0;
			for (int i = 0; i < rangeCount; i++)
			{
				int record = offset + 4 + i * 6;
				int start = ReadUInt16(data, record);
				int end = ReadUInt16(data, record + 2);
				int glyphClass = ReadUInt16(data, record + 4);
				if (glyphClass != 0)
				{
					// Only well-ordered ranges count toward the limit; a reversed range adds
					// nothing and its loop does not run.
					if (end >= start)
					{
						if ((total += end - start + 1) > MaxClassEntries)
						{
							// Going over the limit drops every class read so far, so no glyph is
							// then treated as a mark.
							classes.Clear();
							return;
						}
					}
					for (int glyph = start; glyph <= end; glyph++)
					{
						classes[glyph] = glyphClass;
					}
				}
			}
		}
	}

	/// <summary>
	/// Values are big-endian. An offset past the end makes Slice or the read throw an
	/// ArgumentException subtype, which the callers' catch filters handle.
	/// </summary>
	private static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset)
	{
		return BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset));
	}

	private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset)
	{
		return BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset));
	}

	/// <summary>
	/// LookupType is the resolved type, after type 9 has been unwrapped.
	/// </summary>
	private readonly record struct Lookup(int LookupType, int[] SubtableOffsets);
}
