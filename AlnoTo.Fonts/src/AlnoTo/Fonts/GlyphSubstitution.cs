namespace AlnoTo.Fonts;

using System.Buffers.Binary;

/// <summary>
/// Applies ligature substitutions from a font's GSUB table. The ligatures of
/// the requested features are indexed by their first glyph, longest first.
/// </summary>
public sealed class GlyphSubstitution
{
	private readonly Dictionary<int, List<( int[] Tail, int Glyph )>> aug;

	private GlyphSubstitution(Dictionary<int, List<( int[] Tail, int Glyph )>> ligatures)
	{
		this.aug = ligatures;
	}

	/// <summary>
	/// Whether the font substitutes any ligature.
	/// </summary>
	public bool HasAny => this.aug.Count > 0;

	/// <summary>
	/// Substitute ligatures over a codepoint run's glyph ids, first to last.
	/// Each run is a glyph as it stands after substitution, with its source.
	/// </summary>
	public IReadOnlyList<Run> Apply(IReadOnlyList<int> gids)
	{
		// One substitution per pass; a ligature glyph may itself begin
		// another ligature.
		var current = new List<Run>(gids.Count);
		for (var i = 0; i < gids.Count; i++)
		{
			current.Add(new Run(gids[i], i, 1));
		}

		for (var step = 0; step < gids.Count + 1; step++)
		{
			if (!this.ApplyOnce(current))
			{
				break;
			}
		}

		return current;
	}

	private bool ApplyOnce(List<Run> current)
	{
		for (var i = 0; i < current.Count; i++)
		{
			if (!this.aug.TryGetValue(current[i].Glyph, out var lits))
			{
				continue;
			}

			foreach (var (tail, gid) in lits)
			{
				if (i + tail.Length >= current.Count)
				{
					continue;
				}
				var matched = true;
				for (var k = 0; k < tail.Length; k++)
				{
					if (current[i + 1 + k].Glyph != tail[k])
					{
						matched = false;
						break;
					}
				}

				if (!matched)
				{
					continue;
				}

				var start = current[i].FirstIndex;
				var length = 0;
				for (var k = 0; k <= tail.Length; k++)
				{
					length += current[i + k].Length;
				}

				current.RemoveRange(i, tail.Length + 1);
				current.Insert(i, new Run(gid, start, length));
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Null when the font has no GSUB table or substitutes nothing.
	/// </summary>
	public static GlyphSubstitution? Build(TrueTypeFont font, params string[] featureTags)
	{
		var tags = featureTags is { Length: > 0 }
			? new HashSet<string>(featureTags)
			: new HashSet<string> { "liga" };
		var ligatures = new Dictionary<int, List<( int[] Tail, int Glyph )>>();
		var bytes = font.Bytes.Span;
		try
		{
			if (font.TryGetTable("GSUB", out var gsub, out _) && gsub >= 0)
			{
				Add(bytes, gsub, ligatures, tags);
			}
		}
		catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
		{
			// A malformed GSUB table is ignored.
		}

		foreach (var list in ligatures.Values)
		{
			list.Sort(static ( a, b ) => b.Tail.Length.CompareTo(a.Tail.Length));
		}

		var result = new GlyphSubstitution(ligatures);
		return result.HasAny ? result : null;
	}

	private static void Add(ReadOnlySpan<byte> d, int gsub, Dictionary<int, List<( int[] Tail, int Glyph )>> ligatures, HashSet<string> featureTags)
	{
		var featureList = gsub + U16(d, gsub + 6);
		var lookupList = gsub + U16(d, gsub + 8);
		var lookups = new HashSet<int>();
		var featureCount = U16(d, featureList);
		for (var i = 0; i < featureCount; i++)
		{
			var record = featureList + 2 + (i * 6);
			var tag = System.Text.Encoding.ASCII.GetString(d.Slice(record, 4));
			if (!featureTags.Contains(tag))
			{
				continue;
			}

			var ft = featureList + U16(d, record + 4);
			var n = U16(d, ft + 2);
			for (var k = 0; k < n; k++)
			{
				lookups.Add(U16(d, ft + 4 + (k * 2)));
			}
		}

		var lookupCount = U16(d, lookupList);
		foreach (var index in lookups)
		{
			if (index >= lookupCount)
			{
				continue;
			}

			var lookup = lookupList + U16(d, lookupList + 2 + (index * 2));
			var type = U16(d, lookup);
			var subs = U16(d, lookup + 4);
			for (var k = 0; k < subs; k++)
			{
				var sub = lookup + U16(d, lookup + 6 + (k * 2));
				if (type == 7)
				{
					// Extension subtable: the wrapped lookup type, then an
					// Offset32 from the subtable to the wrapped subtable.
					var xType = U16(d, sub + 2);
					var loc = sub + (int)U32(d, sub + 4);
					if (xType == 4)
					{
						Ligatures(d, loc, ligatures);
					}
				}
				else if (type == 4)
				{
					Ligatures(d, sub, ligatures);
				}
			}
		}
	}

	private static void Ligatures(ReadOnlySpan<byte> d, int loc, Dictionary<int, List<( int[] Tail, int Glyph )>> ligatures)
	{
		// LigatureSubstFormat1; any other format is skipped.
		if (U16(d, loc) != 1)
		{
			return;
		}

		var coverage = loc + U16(d, loc + 2);
		var sets = U16(d, loc + 4);
		var coverageGlyphs = ReadCoverage(d, coverage);
		for (var i = 0; i < sets && i < coverageGlyphs.Count; i++)
		{
			var first = coverageGlyphs[i];
			var ligSet = loc + U16(d, loc + 6 + (i * 2));
			var count = U16(d, ligSet);
			for (var j = 0; j < count; j++)
			{
				var lig = ligSet + U16(d, ligSet + 2 + (j * 2));
				var ligGlyph = U16(d, lig);
				var compCount = U16(d, lig + 2);
				if (compCount < 1)
				{
					continue;
				}

				var tail = new int[compCount - 1];
				for (var k = 0; k < tail.Length; k++)
				{
					tail[k] = U16(d, lig + 4 + (k * 2));
				}

				if (!ligatures.TryGetValue(first, out var list))
				{
					ligatures[first] = list = new List<( int[] Tail, int Glyph )>();
				}

				list.Add(( tail, ligGlyph ));
			}
		}
	}

	private static List<int> ReadCoverage(ReadOnlySpan<byte> d, int loc)
	{
		// Format 1 is a sorted glyph list, format 2 a range list in order.
		var result = new List<int>();
		var format = U16(d, loc);
		if (format == 1)
		{
			var n = U16(d, loc + 2);
			for (var i = 0; i < n; i++)
			{
				result.Add(U16(d, loc + 4 + (i * 2)));
			}
		}
		else if (format == 2)
		{
			var n = U16(d, loc + 2);
			for (var i = 0; i < n; i++)
			{
				var r = loc + 4 + (i * 6);
				var lo = U16(d, r);
				var hi = U16(d, r + 2);
				for (int g = lo; g <= hi; g++)
				{
					result.Add(g);
				}
			}
		}
		return result;
	}

	private static ushort U16(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt16BigEndian(d[at..]);

	private static uint U32(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt32BigEndian(d[at..]);

	public readonly record struct Run(int Glyph, int FirstIndex, int Length);
}
