namespace AlnoTo.Text.PlainText;

public static class TextLines
{
	/// <summary>Splits text at CR, LF, or CRLF. A trailing line break produces a final empty line.</summary>
	public static IReadOnlyList<string> Split(string text)
	{
		if (string.IsNullOrEmpty(text)) return [];

		var lines = new List<string>();
		var start = 0;
		for (var i = 0; i < text.Length; i++)
		{
			if (text[i] is not ('\n' or '\r')) continue;
			lines.Add(text[start..i]);
			// CRLF is one break; a lone CR or LF is one each, so "a\r\n\nb" gives a, empty, b.
			if (text[i] is '\r' && i + 1 < text.Length && text[i + 1] is '\n') i++;
			start = i + 1;
		}
		lines.Add(text[start..]);
		return lines;
	}

	/// <summary>Returns the zero-based offset of a one-based line, or <c>text.Length</c> if it is missing.</summary>
	public static int StartOfLine(string text, int line)
	{
		if (string.IsNullOrEmpty(text) || line <= 1) return 0;
		var currentLine = 1;
		for (var i = 0; i < text.Length; i++)
		{
			if (text[i] is not ('\n' or '\r')) continue;
			if (text[i] is '\r' && i + 1 < text.Length && text[i + 1] is '\n') i++;
			if (++currentLine == line) return i + 1;
		}
		return text.Length;
	}

	/// <summary>Converts a zero-based offset into one-based line and character-column numbers.</summary>
	public static (int Line, int Column) LocationOf(string text, int index)
	{
		if (string.IsNullOrEmpty(text) || index <= 0) return (1, 1);
		var end = Math.Min(index, text.Length);
		var line = 1;
		var start = 0;
		for (var i = 0; i < end; i++)
		{
			if (text[i] is not ('\n' or '\r')) continue;
			if (text[i] is '\r' && i + 1 < end && text[i + 1] is '\n') i++;
			line++;
			start = i + 1;
		}
		return (line, end - start + 1);
	}
}
