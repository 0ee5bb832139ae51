/*
 * Reads numbers and single characters of an SVG path from a span, skipping whitespace and commas
 * between them. As a ref struct it holds the span and its position, and a copy advances
 * independently.
 */
using System;
using System.Globalization;
using System.IO;

namespace AlnoTo.Grafik;

/// <summary>
/// Zeichenweises Lesen der Zahlen einer SVG-Wegform. Leerraum und Kommas gelten als Trennzeichen; Zahlen werden
/// mit <see cref="CultureInfo.InvariantCulture"/> gelesen.
/// </summary>
public ref struct SvgNumberScanner(ReadOnlySpan<char> text)
{
	private readonly ReadOnlySpan<char> quelle = text;
	private int pos;

	public readonly int Position => pos;
	/// <summary>
	/// Reading AtEnd also skips separators.
	/// </summary>
	public bool AtEnd { get { SkipSeparators(); return pos >= quelle.Length; } }

	public char PeekNonSeparator()
	{
		SkipSeparators();
		return pos < quelle.Length ? quelle[pos] : '\0';
	}

	/// <summary>
	/// Moves one character without a bounds check.
	/// </summary>
	public void Advance() => pos++;

	public void SkipSeparators()
	{
		while (pos < quelle.Length && IstTrennzeichen(quelle[pos]))
		{
			pos++;
		}
	}

	/// <summary>Liest eine Zahl; steht keine da, wird false geliefert und die Position nicht verändert.</summary>
	public bool TryReadNumber(out double value)
	{
		SkipSeparators();
		value = 0;
		int anfang = pos;
		ReadOnlySpan<char> text = quelle;
		// Accepts a sign and digits with an optional fraction. At least one digit before or after
		// the point is needed, so ".5" and "5." parse but "-." does not, and "1.2.3" yields 1.2
		// then .3.
		if (pos < text.Length && text[pos] is '+' or '-')
		{
			pos++;
		}
		int ganz = UeberspringeZiffern();
		int gebrochen = 0;
		if (pos < text.Length && text[pos] == '.')
		{
			pos++;
			gebrochen = UeberspringeZiffern();
		}
		// Separators skipped above stay consumed.
		if (ganz == 0 && gebrochen == 0)
		{
			pos = anfang;
			return false;
		}
		if (pos < text.Length && text[pos] is 'E' or 'e')
		{
			int exponentAnfang = pos;
			pos++;
			if (pos < text.Length && text[pos] is '+' or '-')
			{
				pos++;
			}
			// An exponent marker without digits stays unread: "1.5e" yields 1.5 with the position
			// left on 'e'.
			if (UeberspringeZiffern() == 0)
			{
				pos = exponentAnfang;
			}
		}
		ReadOnlySpan<char> zeichen = text.Slice(anfang, pos - anfang);
		// Values that overflow to infinity, such as "1e999", throw.
		if (!double.TryParse(zeichen, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || !double.IsFinite(value))
		{
			throw new InvalidDataException("SVG-Zahl ungültig: '" + zeichen.ToString() + "'");
		}
		return true;
	}

	public double ReadNumberOrThrow(string context)
	{
		if (!TryReadNumber(out double wert))
		{
			throw new InvalidDataException("SVG-Wegform: " + context + " wird erwartet.");
		}
		return wert;
	}

	private int UeberspringeZiffern()
	{
		int anzahl = 0;
		while (pos < quelle.Length && quelle[pos] is >= '0' and <= '9')
		{
			pos++;
			anzahl++;
		}
		return anzahl;
	}

	private static bool IstTrennzeichen(char zeichen) => zeichen is '\t' or '\n' or '\f' or '\r' or ' ' or ',';
}
