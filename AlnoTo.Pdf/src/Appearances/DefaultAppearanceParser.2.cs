using System;
using System.Collections.Generic;
using System.Globalization;

namespace AlnoTo.Pdf.Appearances;

/// <summary>
/// Extracts the font, size and color used by a field's /DA string.
/// </summary>
public static class DefaultAppearanceParser
{
	/// <summary>
	/// Parses a simple /DA string such as "/Helv 12 Tf 0 g", tolerating unknown operators and missing operands.
	/// </summary>
	public static PdfDefaultAppearance Parse(string da)
	{
		// A null separator array splits on any whitespace, and empty entries are dropped.
		string[] tokens = da.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
		string? fontName = null;
		double fontSize = 0.0;
		IReadOnlyList<double> color = Array.Empty<double>();

		// Later operators overwrite earlier ones, so the last Tf and the last color operator win.
		for (int i = 0; i < tokens.Length; i++)
		{
			switch (tokens[i])
			{
				case "Tf":
					// Tf is ignored unless the token two places back is a /Name.
					if (i >= 2 && tokens[i - 2].StartsWith('/'))
					{
						fontName = tokens[i - 2].Substring(1);
						fontSize = ParseNumber(tokens[i - 1]);
					}

					break;
				case "g":
					if (i >= 1)
					{
						// g, rg and k take 1, 3 and 4 operands, so the color's length identifies
						// its space.
						color = Numbers(tokens, i, 1);
					}

					break;
				case "rg":
					if (i >= 3)
					{
						color = Numbers(tokens, i, 3);
					}

					break;
				case "k":
					if (i >= 4)
					{
						color = Numbers(tokens, i, 4);
					}

					break;
				default:
					break;
			}
		}

		return new PdfDefaultAppearance(fontName, fontSize, color);
	}
	private static IReadOnlyList<double> Numbers(string[] tokens, int operatorIndex, int count)
	{
		double[] values = new double[count];
		for (int i = 0; i < count; i++)
		{
			values[i] = ParseNumber(tokens[operatorIndex - count + i]);
		}

		return values;
	}

	private static double ParseNumber(string token)
	{
		// An unparsable number becomes 0 instead of throwing; "/Helv x Tf" gives size 0.
		return double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0.0;
	}

}
