using System.Collections.Generic;

namespace AlnoTo.Text.PlainText;

/// <summary>
/// Icke-destruktiv paarklammer-matchning: hitta motsvarigheten till klamman vid en cursorposition.
/// </summary>
public static class BracketMatcher
{
	private static readonly Dictionary<char, char> OpenToClose = new()
	{
		['('] = ')',
		['['] = ']',
		['{'] = '}'
	};

	private static readonly Dictionary<char, char> CloseToOpen = new()
	{
		[')'] = '(',
		[']'] = '[',
		['}'] = '{'
	};

	/// <summary>
	/// Hitta paret för klammern på <paramref name="atIndex"/>. <see langword="null"/> om klamman saknas,
	/// positionen ligger utanför texten eller klamman saknar motsvarighet. Klammor inuti strängar,
	/// kommentarer och inline-kod ignoreras (räknas via <see cref="SyntaxHighlighter.Tokenize"/>);
	/// nästlade klammor av samma sort räknas bort.
	/// </summary>
	public static BracketPair? FindMatch(string text, int atIndex, SyntaxLanguage language)
	{
		if (string.IsNullOrEmpty(text) || atIndex < 0 || atIndex >= text.Length) return null;
		var teckenet = text[atIndex];

		// The whole text is tokenized once per call, and each later check scans every excluded
		// range.
		var utesluten = AusgeschlosseneBereiche(text, language);
		// A bracket inside a string or comment gets no match at all, even from a partner in the
		// same token.
		if (IstAusgeschlossen(utesluten, atIndex)) return null; // klamman ligger i en sträng/kommentar

		if (OpenToClose.TryGetValue(teckenet, out var stangningen))
		{
			var djup = 0;
			for (var i = atIndex + 1; i < text.Length; i++)
			{
				if (IstAusgeschlossen(utesluten, i)) continue;
				var c = text[i];
				if (c == teckenet) djup++;
				else if (c == stangningen)
				{
					if (djup == 0) return new BracketPair(atIndex, i);
					djup--;
				}
			}
			return null;
		}

		if (CloseToOpen.TryGetValue(teckenet, out var oppnaren))
		{
			var djup = 0;
			for (var i = atIndex - 1; i >= 0; i--)
			{
				if (IstAusgeschlossen(utesluten, i)) continue;
				var c = text[i];
				// Only the same bracket character changes the depth; other kinds are ignored.
				// Example: in "([)]" the '(' at 0 pairs with the ')' at 2.
				if (c == teckenet) djup++;
				else if (c == oppnaren)
				{
					if (djup == 0) return new BracketPair(i, atIndex);
					djup--;
				}
			}
			return null;
		}

		// Characters outside the two tables give no match.
		return null;
	}

	private static List<(int Start, int Slut)> AusgeschlosseneBereiche(string text, SyntaxLanguage language)
	{
		var bereiche = new List<(int Start, int Slut)>();
		foreach (var token in SyntaxHighlighter.Tokenize(text, language))
		{
			if (token.Kind == SyntaxTokenKind.String
				|| token.Kind == SyntaxTokenKind.Comment
				|| token.Kind == SyntaxTokenKind.InlineCode)
			{
				bereiche.Add((token.Index, token.Index + token.Length));
			}
		}
		return bereiche;
	}

	private static bool IstAusgeschlossen(List<(int Start, int Slut)> bereiche, int index)
	{
		foreach (var (start, slut) in bereiche)
		{
			// Slut is exclusive, since it is token.Index + token.Length.
			if (index >= start && index < slut) return true;
		}
		return false;
	}
}
