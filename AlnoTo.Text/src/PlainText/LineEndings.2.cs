namespace AlnoTo.Text.PlainText;

/// <summary>
/// Inventering av radbrytningarna i en text — antal per sort och den dominerande stilen.
/// </summary>
public readonly record struct LineEndingReport(int CrlfCount, int LfCount, int CrCount, LineEndingStyle? Dominant, bool IsMixed)
{
	/// <summary>True om texten har åtminstone en radbrytning.</summary>
	public bool HasAny => CrlfCount + LfCount + CrCount > 0;

	/// <summary>Totalt antal radbrytningar.</summary>
	public int Total => CrlfCount + LfCount + CrCount;
}

/// <summary>
/// Detektering och normalisering av radbrytningar (<c>\n</c>, <c>\r\n</c>, <c>\r</c>).
/// Normalisering skriver om varje radbrytning till vald stil — texttolkning som aldrig rör
/// information utanför radbrytningarna.
/// </summary>
public static class LineEndings
{
	/// <summary>Inventera radbrytningarna i texten; ett <c>\r\n</c>-par räknas som EN radbrytning.</summary>
	public static LineEndingReport Detect(string text)
	{
		var crlf = 0;
		var lf = 0;
		var cr = 0;

		if (!string.IsNullOrEmpty(text))
		{
			for (var i = 0; i < text.Length; i++)
			{
				var c = text[i];
				if (c == '\r')
				{
					if (i + 1 < text.Length && text[i + 1] == '\n')
					{
						crlf++;
						i++;
					}
					else
					{
						cr++;
					}
					continue;
				}

				if (c == '\n')
				{
					lf++;
				}
			}
		}

		var stilarsAntal = (crlf > 0 ? 1 : 0) + (lf > 0 ? 1 : 0) + (cr > 0 ? 1 : 0);
		LineEndingStyle? dominant = null;
		if (stilarsAntal > 0)
		{
			// Ties go to CRLF first, then LF. Example: 2 CRLF and 2 LF give Crlf; 1 LF and 1 CR
			// give Lf.
			dominant = crlf >= lf && crlf >= cr ? LineEndingStyle.Crlf
				: lf >= cr ? LineEndingStyle.Lf
				: LineEndingStyle.Cr;
		}

		// IsMixed counts which styles are present, not their balance, so 100 LF and one CR is
		// mixed.
		return new LineEndingReport(crlf, lf, cr, dominant, stilarsAntal > 1);
	}

	/// <summary>Skriv om alla radbrytningar till <paramref name="style"/>.</summary>
	public static string Normalize(string text, LineEndingStyle style)
	{
		if (string.IsNullOrEmpty(text))
		{
			// Null input returns an empty string, not null.
			return string.Empty;
		}

		var target = Sequence(style);
		var result = new System.Text.StringBuilder(text.Length + 8);
		for (var i = 0; i < text.Length; i++)
		{
			var c = text[i];
			if (c == '\r')
			{
				// A \r\n pair is consumed as one break, the same way Detect counts it; a \r at the
				// very end is a lone CR.
				if (i + 1 < text.Length && text[i + 1] == '\n')
				{
					i++;
				}
				result.Append(target);
				continue;
			}

			if (c == '\n')
			{
				result.Append(target);
				continue;
			}

			result.Append(c);
		}

		return result.ToString();
	}

	/// <summary>Radbrytningsekvensen för stilen: <c>\r\n</c>, <c>\r</c> eller <c>\n</c>.</summary>
	public static string Sequence(LineEndingStyle style)
	{
		return style switch
		{
			LineEndingStyle.Crlf => "\r\n",
			LineEndingStyle.Cr => "\r",
			_ => "\n"
		};
	}

	/// <summary>
	/// Tolka vald radbrytningsstil. Ok: <c>crlf</c> (alias <c>windows</c>/<c>win</c>/<c>dos</c>),
	/// <c>lf</c> (alias <c>unix</c>/<c>linux</c>/<c>macos</c>), <c>cr</c> (alias
	/// <c>mac</c>/<c>classicmac</c>). Skiftlägesokänsligt.
	/// </summary>
	public static bool TryParse(string? name, out LineEndingStyle style)
	{
		// Null falls through to default. Surrounding whitespace and case are ignored, so " LF "
		// parses.
		switch (name?.Trim().ToLowerInvariant())
		{
			case "crlf":
			case "windows":
			case "win":
			case "dos":
				style = LineEndingStyle.Crlf;
				return true;
			case "unix":
			case "lf":
			case "linux":
			case "macos":
				style = LineEndingStyle.Lf;
				return true;
			case "mac":
			case "cr":
			case "classicmac":
				style = LineEndingStyle.Cr;
				return true;
			default:
				// Failure still sets style to Lf, so callers can use it as a fallback.
				style = LineEndingStyle.Lf;
				return false;
		}
	}
}
