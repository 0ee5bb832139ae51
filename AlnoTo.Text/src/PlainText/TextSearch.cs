/*
 * Finds literal matches with IndexOf from each start position and counts lines and columns
 * incrementally as matches advance. ReplaceAll applies FindAll's matches left to right, skipping
 * those that overlap an earlier replacement.
 */
using System.Text;

namespace AlnoTo.Text.PlainText;

public readonly record struct TextSearchOptions(bool IgnoreCase, bool WholeWord)
{
	public static TextSearchOptions Default { get; } = new();
}

public readonly record struct TextMatch(int Index, int Length, int Line, int Column);

public readonly record struct TextReplaceResult(string Text, int Count);

public static class TextSearch
{
	/// <summary>Finds literal matches, overlapping ones included; regular expressions are not used.</summary>
	public static IReadOnlyList<TextMatch> FindAll(string text, string pattern, TextSearchOptions options)
	{
		if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern)) return [];

		var comparison = options.IgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
		var matches = new List<TextMatch>();
		var line = 1;
		var lineStart = 0;
		var scanned = 0;

		// Setting index to match lets the loop increment restart one past the match start, so
		// overlaps are found: "aa" in "aaa" matches at 0 and 1.
		for (var index = 0; index <= text.Length - pattern.Length; index++)
		{
			var match = text.IndexOf(pattern, index, comparison);
			if (match < 0) break;

			// scanned only moves forward, so line counting over all matches is linear, and CRLF
			// counts as one break.
			while (scanned < match)
			{
				var c = text[scanned];
				if (c is '\n' or '\r')
				{
					if (c is '\r' && scanned + 1 < text.Length && text[scanned + 1] is '\n') scanned++;
					line++;
					lineStart = scanned + 1;
				}
				scanned++;
			}

			if (!options.WholeWord || IsWholeWord(text, match, pattern.Length))
				matches.Add(new TextMatch(match, pattern.Length, line, match - lineStart + 1));

			index = match;
		}

		return matches;
	}

	public static TextReplaceResult ReplaceAll(string text, string pattern, string replacement, TextSearchOptions options)
	{
		var matches = FindAll(text, pattern, options);
		if (matches.Count is 0) return new TextReplaceResult(text ?? string.Empty, 0);

		var value = replacement ?? string.Empty;
		var builder = new StringBuilder(text!.Length);
		var offset = 0;
		var count = 0;
		foreach (var match in matches)
		{
			// Matches overlapping the previous replacement are skipped: replacing "aa" in "aaa"
			// with "X" uses the match at 0 only, giving "Xa" and count 1.
			if (match.Index < offset) continue;
			builder.Append(text, offset, match.Index - offset).Append(value);
			offset = match.Index + match.Length;
			count++;
		}
		builder.Append(text, offset, text.Length - offset);
		return new TextReplaceResult(builder.ToString(), count);
	}

	private static bool IsWholeWord(string text, int index, int length)
	{
		var boundaryBefore = index is 0 || !IsWordCharacter(text[index - 1]);
		var boundaryAfter = index + length >= text.Length || !IsWordCharacter(text[index + length]);
		return boundaryBefore && boundaryAfter;
	}

	private static bool IsWordCharacter(char c) => char.IsLetterOrDigit(c) || c is '_';
}
