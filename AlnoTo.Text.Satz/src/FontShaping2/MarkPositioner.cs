using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using AlnoTo.Fonts;

namespace FontShaping2;

/// <summary>
/// Minimaler OpenType-<c>GPOS</c>-Parser fuer die Verankerung von Markglyphen
/// an Basisglyphen.
/// <para/>
/// Unterstuetzt GPOS Typ 4 (MarkBasePos Format 1), auch ueber
/// Erweiterungs-Lookups (Typ 9).
/// <para/>
/// <see cref="MarkPositioner"/> ist strikt nur lesend und
/// defensiv (<c>try/catch</c>): fehlerhafte Formate oder Offsets
/// fuehren nicht zu einer Ausnahme, sondern zu einem leeren Ergebnis.
/// </summary>
internal sealed class MarkPositioner
{
	/// <summary>
	/// Maps each mark glyph to its mark class and anchor x and y.
	/// </summary>
	private readonly Dictionary<int, (int Class, int Dx, int Dy)> _marks;
	/// <summary>
	/// Maps each base glyph to one anchor per mark class; Has is false where the base has no anchor
	/// for that class.
	/// </summary>
	private readonly Dictionary<int, (bool Has, int Dx, int Dy)[]> _bases;

	private MarkPositioner(
		Dictionary<int, (int, int, int)> marks,
		Dictionary<int, (bool, int, int)[]> bases)
	{
		_marks = marks;
		_bases = bases;
	}

	/// <summary>Prueft, ob der Glyph ein Markglyph ist.</summary>
	public bool HasMark(int glyphId) => _marks.ContainsKey(glyphId);

	/// <summary>Prueft, ob der Glyph ein Basisglyph ist.</summary>
	public bool HasBase(int glyphId) => _bases.ContainsKey(glyphId);

	/// <summary>
	/// Liefert den Versatz, um den ein Markglyph verschoben werden muss,
	/// damit sein Anker auf dem passenden Anker des Basisglyphen liegt.
	/// </summary>
	/// <returns>
	/// <c>true</c>, wenn die Anbindung gültig war (<c>out dx</c>, <c>out dy</c>).
	/// </returns>
	public bool TryGetMarkOffset(
		int baseGlyph,
		int markGlyph,
		out int dx,
		out int dy)
	{
		dx = 0;
		dy = 0;

		// Markglyph und Basisglyph muessen beide bekannt sein.
		if (!_marks.TryGetValue(markGlyph, out var m) ||
			!_bases.TryGetValue(baseGlyph, out var anchors))
		{
			return false;
		}

		// Die Markklasse muss an der Basis einen Anker besitzen.
		if (m.Class < 0 || m.Class >= anchors.Length || !anchors[m.Class].Has)
			return false;

		// Moves the mark's anchor onto the base's anchor: a base anchor at (500, 700) and a mark
		// anchor at (250, 0) give (250, 700). A base read in an earlier subtable has fewer classes
		// than a later mark, which is why the class is range-checked above.
		dx = anchors[m.Class].Dx - m.Dx;
		dy = anchors[m.Class].Dy - m.Dy;
		return true;
	}

	/// <summary>
	/// Laedt die MarkBasePos-Lookups der angegebenen Features
	/// (ohne Angabe: <c>mark</c>).
	/// </summary>
	/// <returns>
	/// Ein Positionierer oder <c>null</c>, wenn keine Marken oder keine
	/// Basen gefunden wurden.
	/// </returns>
	public static MarkPositioner? Load(
		TrueTypeFont font,
		params string[] featureTags)
	{
		// When no tags are given, only the lookups of the mark feature are read.
		var activeTags = featureTags is { Length: > 0 }
			? [.. featureTags]
			: (new HashSet<string> { "mark" });

		// The dictionaries are created outside the try block, so anything parsed before a bad
		// offset throws is kept.
		var marks = new Dictionary<int, (int, int, int)>();
		var bases = new Dictionary<int, (bool, int, int)[]>();

		try
		{
			var d = font.Bytes.Span;
			if (font.TryGetTable("GPOS", out int gpos, out _) && gpos >= 0)
			{
				Parse(d, gpos, marks, bases, activeTags);
			}
		}
		catch (Exception ex) when (ex is ArgumentException
									 or IndexOutOfRangeException
									 or InvalidOperationException)
		{
		}

		// At least one mark and at least one base are needed.
		return marks.Count > 0 && bases.Count > 0
			? new MarkPositioner(marks, bases)
			: null;
	}

	private static void Parse(
		ReadOnlySpan<byte> d,
		int g,
		Dictionary<int, (int, int, int)> marks,
		Dictionary<int, (bool, int, int)[]> bases,
		HashSet<string> featureTags)
	{
		// The GPOS header has the same layout as GSUB: feature list at +6, lookup list at +8.
		int lookupList = g + ReadUInt16(d, g + 8);

		// A set, so a lookup named by several features is parsed only once.
		var active = new HashSet<int>();
		{
			int featureList = g + ReadUInt16(d, g + 6);
			int n = ReadUInt16(d, featureList);
			for (int i = 0; i < n; i++)
			{
				int rec = featureList + 2 + i * 6;
				// Features are matched by tag alone, whatever the script or language.
				if (featureTags.Contains(
						Encoding.ASCII.GetString(d.Slice(rec, 4))))
				{
					int fOff = featureList + ReadUInt16(d, rec + 4);
					int cnt = ReadUInt16(d, fOff + 2);
					for (int k = 0; k < cnt; k++)
						active.Add(ReadUInt16(d, fOff + 4 + k * 2));
				}
			}
		}

		int lookupCount = ReadUInt16(d, lookupList);

		foreach (int li in active)
		{
			// Indices past the end of the lookup list are ignored.
			if (li >= lookupCount)
				continue;

			int lookupOff = lookupList + ReadUInt16(d, lookupList + 2 + li * 2);
			ushort ltype = ReadUInt16(d, lookupOff);
			int subCount = ReadUInt16(d, lookupOff + 4);

			for (int s = 0; s < subCount; s++)
			{
				int so = lookupOff + ReadUInt16(d, lookupOff + 6 + s * 2);
				if (ltype == 9) // Erweiterung: echter Typ bei +2, Offset bei +4
				{
					// Only extension subtables that wrap type 4 are read.
					if (ReadUInt16(d, so + 2) == 4)
						ParseMarkBaseSubtable(
							d, so + (int)ReadUInt32(d, so + 4), marks, bases);
				}
				else if (ltype == 4)
				{
					ParseMarkBaseSubtable(d, so, marks, bases);
				}
			}
		}
	}

	/// <summary>
	/// Liest eine MarkBasePos-Untertabelle (Format 1).
	/// </summary>
	private static void ParseMarkBaseSubtable(
		ReadOnlySpan<byte> d,
		int t,
		Dictionary<int, (int, int, int)> marks,
		Dictionary<int, (bool, int, int)[]> bases)
	{
		// Subtables of any format other than 1 are skipped.
		if (ReadUInt16(d, t) != 1)
			return;

		int markCov = t + ReadUInt16(d, t + 2);
		int baseCov = t + ReadUInt16(d, t + 4);
		int classCount = ReadUInt16(d, t + 6);
		int markArray = t + ReadUInt16(d, t + 8);
		int baseArray = t + ReadUInt16(d, t + 10);

		// Mark classes are local to a subtable, so this subtable's classes start after all
		// classes already read.
		int first = 0;
		foreach (var a in bases.Values)
			first = Math.Max(first, a.Length);
		foreach (var (c, _, _) in marks.Values)
			first = Math.Max(first, c + 1);

		var markGlyphs = CoverageGlyphs(d, markCov);
		{
			int markCount = ReadUInt16(d, markArray);
			// Mark record i belongs to coverage glyph i, and the loop stops at whichever of the
			// two lists is shorter.
			for (int i = 0; i < markCount && i < markGlyphs.Count; i++)
			{
				// Each MarkRecord is 4 bytes: the class, then an anchor offset relative to the
				// mark array.
				int rec = markArray + 2 + i * 4;
				int cls = ReadUInt16(d, rec);
				int aOff = ReadUInt16(d, rec + 2);
				if (aOff == 0)
					continue;
				var (ax, ay) = Anchor(d, markArray + aOff);
				// A later subtable overwrites an earlier entry for the same glyph.
				marks[markGlyphs[i]] = (first + cls, ax, ay);
			}
		}

		var baseGlyphs = CoverageGlyphs(d, baseCov);
		{
			int baseCount = ReadUInt16(d, baseArray);
			for (int i = 0; i < baseCount && i < baseGlyphs.Count; i++)
			{
				// Classes without an anchor keep the default entry, with Has set to false.
				var anchors = new (bool, int, int)[first + classCount];
				if (bases.TryGetValue(baseGlyphs[i], out var old))
					Array.Copy(old, anchors, old.Length);
				// Each BaseRecord holds classCount 16-bit offsets: with 3 classes, record i starts
				// at baseArray + 2 + 6i.
				int rec = baseArray + 2 + i * classCount * 2;
				for (int c = 0; c < classCount; c++)
				{
					int aOff = ReadUInt16(d, rec + c * 2);
					if (aOff == 0)
						continue;
					// Base anchor offsets are relative to the base array.
					var (ax, ay) = Anchor(d, baseArray + aOff);
					anchors[first + c] = (true, ax, ay);
				}

				bases[baseGlyphs[i]] = anchors;
			}
		}
	}

	/// <summary>
	/// Only the signed 16-bit x and y at +2 and +4 are read; any further data in an anchor is
	/// ignored.
	/// </summary>
	private static (int X, int Y) Anchor(ReadOnlySpan<byte> d, int t) =>
		((short)ReadUInt16(d, t + 2), (short)ReadUInt16(d, t + 4));

	/// <summary>Liefert die Glyphen einer Coverage-Tabelle.</summary>
	private static List<int> CoverageGlyphs(ReadOnlySpan<byte> d, int off)
	{
		var list = new List<int>();
		int fmt = ReadUInt16(d, off);
		if (fmt == 1)
		{
			int n = ReadUInt16(d, off + 2);
			for (int i = 0; i < n; i++)
				list.Add(ReadUInt16(d, off + 4 + i * 2));
		}
		else if (fmt == 2)
		{
			// Coverage-Indizes sind 16-Bit-Werte; weitere Einträge sind nicht adressierbar.
			int n = ReadUInt16(d, off + 2);
			// Stops at 65536 entries, the number of distinct 16-bit coverage indices, which also
			// bounds the list when there are many wide ranges.
			for (int i = 0; i < n && list.Count <= ushort.MaxValue; i++)
			{
				int rec = off + 4 + i * 6;
				ushort start = ReadUInt16(d, rec);
				int end = ReadUInt16(d, rec + 2);
				for (int gi = start; gi <= end && list.Count <= ushort.MaxValue; gi++)
					list.Add(gi);
			}
		}

		return list;
	}

	private static ushort ReadUInt16(ReadOnlySpan<byte> d, int off) =>
		BinaryPrimitives.ReadUInt16BigEndian(d.Slice(off));

	private static uint ReadUInt32(ReadOnlySpan<byte> d, int off) =>
		BinaryPrimitives.ReadUInt32BigEndian(d.Slice(off));
}
