/*
 * Converts strings to NFC or NFD by working on a list of Unicode scalar values. Decompose expands
 * each scalar through the Hangul arithmetic or the packed LookupTables.ULongCodes entries. It then
 * stably reorders combining marks by the class that CanonicalClass reads from
 * LookupTables.UIntCodes. Nfc then runs Compose, which merges starters with later marks through
 * ComposePair and compacts the list in place, and ToText rebuilds the string. Every table is read
 * by binary search, so each must be sorted ascending by its key bits.
 */
using Lookup;

namespace AlnoTo.Text.Normalisierung;

/// <summary>
/// Implements Unicode normalization without external data files.
///
/// NFC is performed by the standard algorithm: decompose to NFD, canonically
/// order every run of combining marks, then canonically compose.
/// </summary>
public static class Normalform
{
	/// <summary>
	/// Hangul syllables are computed, not looked up: syllable = HangulBase + (lead * VowelCount +
	/// vowel) * TrailCount + trail, where trail 0 means no final consonant.
	/// </summary>
	private const int HangulBase = 0xAC00;
	private const int HangulFirstLead = 0x1100;
	private const int HangulFirstVowel = 0x1161;
	private const int HangulFirstTrail = 0x11A7;
	private const int LeadCount = 19;
	private const int VowelCount = 21;
	private const int TrailCount = 28;
	private const int VowelTrailCount = VowelCount * TrailCount;
	private const int SyllableCount = LeadCount * VowelCount * TrailCount;
	private const int CombiningSmallestScalar = 0x300;

	/// <summary>
	/// Returns a string equivalent to <paramref name="text"/> in NFC.
	/// </summary>
	/// <exception cref="System.ArgumentNullException"><paramref name="text"/> is <see langword="null"/>.</exception>
	public static string Nfc(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		// Returns the same instance when every UTF-16 unit is below U+0300, skipping the list and
		// table work.
		if (IsBelowCombiningMarks(text)) return text;

		var scalars = Decompose(text);
		Compose(scalars);
		return ToText(scalars);
	}

	/// <summary>
	/// Returns a string equivalent to <paramref name="text"/> in NFD.
	/// </summary>
	/// <exception cref="System.ArgumentNullException"><paramref name="text"/> is <see langword="null"/>.</exception>
	public static string Nfd(string text)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (!text.Any(c => c >= 0xC0)) return text;

		var scalars = Decompose(text);
		return ToText(scalars);
	}

	private static bool IsBelowCombiningMarks(string text)
	{
		foreach (var c in text)
			if (c >= CombiningSmallestScalar) return false;
		return true;
	}

	private static List<int> Decompose(string text)
	{
		var scalars = new List<int>(text.Length + 8);
		foreach (var rune in text.EnumerateRunes())
			AppendDecomposition(rune.Value, scalars);

		// Insertion sort by class: a mark moves left only past marks of higher class, so equal
		// classes keep their order, and a class-0 starter never moves and stops any move.
		for (var i = 1; i < scalars.Count; i++)
		{
			var cc = CanonicalClass(scalars[i]);
			if (cc is 0) continue;
			for (var j = i; j > 0; j--)
			{
				var previousClass = CanonicalClass(scalars[j - 1]);
				if (previousClass <= cc) break;
				(scalars[j - 1], scalars[j]) = (scalars[j], scalars[j - 1]);
			}
		}

		return scalars;
	}

	private static void AppendDecomposition(int scalar, List<int> output)
	{
		var hangulIndex = scalar - HangulBase;
		if (hangulIndex is >= 0 and < SyllableCount)
		{
			// Example: U+AC01 has index 1, giving lead 0x1100, vowel 0x1161 and trail 0x11A7 + 1 =
			// 0x11A8; index 0 (U+AC00) adds no trail.
			output.Add(HangulFirstLead + hangulIndex / VowelTrailCount);
			output.Add(HangulFirstVowel + (hangulIndex % VowelTrailCount) / TrailCount);
			if (hangulIndex % TrailCount is not 0)
				output.Add(HangulFirstTrail + hangulIndex % TrailCount);
			return;
		}

		// Each entry packs the source scalar from bit 42 up, the first part in bits 21 to 41 and
		// the second in bits 0 to 20, with a second part of 0 meaning a one-scalar mapping; both
		// parts recurse so the result is fully expanded.
		var page = Search(LookupTables.ULongCodes, (ulong)scalar, 42);
		if (page < 0)
		{
			output.Add(scalar);
			return;
		}

		var encoded = LookupTables.ULongCodes[page];
		AppendDecomposition((int)(encoded >> 21 & ((1UL << 21) - 1)), output);
		var second = (int)(encoded & ((1UL << 21) - 1));
		if (second is not 0) AppendDecomposition(second, output);
	}

	private static void Compose(List<int> scalars)
	{
		if (scalars.Count is 0) return;

		var starterIndex = 0;
		var previous = scalars[0];
		// A leading non-starter gets class 256, above any real class, so nothing composes until a
		// starter appears.
		var previousClass = CanonicalClass(previous) is 0 ? 0 : 256;
		var insertAt = 1;

		for (var i = 1; i < scalars.Count; i++)
		{
			var current = scalars[i];
			var currentClass = CanonicalClass(current);
			// A scalar composes only if nothing between it and the starter has an equal or higher
			// class, or if it directly follows the starter. On success the starter slot is
			// overwritten, current is dropped, and previousClass stays unchanged.
			var composed = previousClass < currentClass || previousClass is 0 ? ComposePair(previous, current) : -1;

			if (composed >= 0)
			{
				scalars[starterIndex] = composed;
				previous = composed;
				continue;
			}

			if (currentClass is 0)
			{
				starterIndex = insertAt;
				previous = current;
			}
			previousClass = currentClass;
			// insertAt never passes i, so kept scalars are copied left in place and the surplus
			// tail is removed after the loop.
			scalars[insertAt++] = current;
		}

		scalars.RemoveRange(insertAt, scalars.Count - insertAt);
	}

	private static int ComposePair(int first, int second)
	{
		var leadIndex = first - HangulFirstLead;
		if (leadIndex is >= 0 and < LeadCount)
		{
			var vowelIndex = second - HangulFirstVowel;
			if (vowelIndex is < 0 or >= VowelCount) return -1;
			// Example: 0x1100 + 0x1161 gives 0xAC00, and 0xAC00 + 0x11A8 then gives 0xAC01 in the
			// next branch; trailIndex 0 is rejected because it means no trail.
			return HangulBase + (leadIndex * VowelCount + vowelIndex) * TrailCount;
		}

		var lvIndex = first - HangulBase;
		if (lvIndex is >= 0 and < SyllableCount && lvIndex % TrailCount is 0)
		{
			var trailIndex = second - HangulFirstTrail;
			if (trailIndex <= 0 || trailIndex >= TrailCount) return -1;
			return first + trailIndex;
		}

		// The key is first << 21 | second; each ExtraULongCodes entry holds that key above bit 21
		// and the composite in its low 21 bits.
		var pair = ((ulong)first << 21) | (uint)second;
		var pairIndex = Search(LookupTables.ExtraULongCodes, pair, 21);
		return pairIndex >= 0 ? (int)(LookupTables.ExtraULongCodes[pairIndex] & ((1UL << 21) - 1)) : -1;
	}

	private static int CanonicalClass(int scalar)
	{
		if (scalar < CombiningSmallestScalar) return 0;
		var source = LookupTables.UIntCodes;
		var lo = 0;
		var hi = source.Length - 1;
		while (lo <= hi)
		{
			// Entries are scalar << 8 | class; a scalar missing from the table has class 0.
			var mid = (lo + hi) >>> 1;
			var candidate = (int)source[mid] >>> 8;
			if (candidate == scalar) return (int)source[mid] & 0xFF;
			if (candidate < scalar) lo = mid + 1;
			else hi = mid - 1;
		}
		return 0;
	}

	private static int Search(ulong[] keys, ulong key, int shift)
	{
		var lo = 0;
		var hi = keys.Length - 1;
		while (lo <= hi)
		{
			var mid = (lo + hi) >>> 1;
			var candidate = keys[mid] >> shift;
			if (candidate == key) return mid;
			if (candidate < key) lo = mid + 1;
			else hi = mid - 1;
		}
		return -1;
	}

	private static string ToText(List<int> scalars)
	{
		var builder = new System.Text.StringBuilder(scalars.Count + 4);
		foreach (var scalar in scalars)
			builder.Append(new System.Text.Rune(scalar).ToString());
		return builder.ToString();
	}

}
