using System;
using System.Collections.Generic;
using System.Text;

namespace AlnoTo.Markdown;

/// <summary>
/// Färbung für Code-Blöcke mit HTML/XML und WebAssembly-Text.
/// </summary>
public static class Faerbung
{
	/// <summary>Je nach <paramref name="sprache"/> schreibe den hervorgehobenen oder maskierten <paramref name="code"/> in den <paramref name="html"/>.</summary>
	public static void Schreibe(string sprache, string code, StringBuilder html)
	{
		switch (sprache)
		{
			case "j" or "xml": HervorhebungXML(code, html);
				break;
			case "w": HervorhebungWat(code, html);
				break;
			default: html.Append(MarkdownWebseite.Maskiere(code));
				break;
		}
	}

	/// <summary>Hebe in der <paramref name="b"/> auf das <paramref name="c"/> hin in das <paramref name="d"/> hinein hervor.</summary>
	private static void Hebe(StringBuilder b, char c, string d)
	{
		b.Append("<h").Append(c).Append('>')
		 .Append(MarkdownWebseite.Maskiere(d))
		 .Append("</h").Append(c).Append('>');
	}

	/// <summary>Erstelle die <paramref name="c"/>-Hervorhebung aus dem <paramref name="b"/>.</summary>
	private static void HervorhebungXML(string b, StringBuilder c)
	{
		int d = 0;
		while (d < b.Length)
		{
			// Unclosed comments run to the end of the text, so "<!-- a" is highlighted whole.
			if (b.AsSpan(d).StartsWith("<!--", StringComparison.Ordinal)) // Must before HTML/XML if-up.
			{
				int e = b.IndexOf("-->", d + 4, StringComparison.Ordinal);
				int f = e < 0 ? b.Length : e + 3; // Also counting the closing "-->".
				Hebe(c, 'c', b[d..f]);
				d = f;
			}
			else if (b[d] == '<') // Start the <xml> line.
			{
				// TAG
				int g = d + 1; // Skip "<".
				// "</" and "<?" are highlighted together with the name, e.g. "</div" as one tag
				// span.
				if (g < b.Length && (b[g] == '/' || b[g] == '?')) g++; // Extra length.
				while (g < b.Length && (char.IsLetterOrDigit(b[g]) || b[g] is '-' or '_' or '.' or ':')) g++;
				Hebe(c, 't', b[d..g]);
				d = g;

				bool i = false;
				// Stopping at '<' lets a stray '<' inside a tag start a new tag on the next pass
				// instead of being swallowed.
				while (d < b.Length && b[d] != '>' && b[d] != '<')
				{
					char e = b[d];
					if (e is '"' or '\'')
					{
						// A quote without its closing partner runs to the end of the text.
						int f = b.IndexOf(e, d + 1);
						f = f < 0 ? b.Length : f + 1;
						Hebe(c, 's', b[d..f]);
						d = f;
					}
					else if (char.IsLetter(e) || e == '_')
					{
						int h = d;
						while (h < b.Length && (char.IsLetterOrDigit(b[h]) || b[h] is '-' or '_' or '.' or ':')) h++;
						Hebe(c, 'a', b[d..h]);
						d = h;
					}
					else if (e == '/' && d + 1 < b.Length && b[d + 1] == '>')
					{
						Hebe(c, 't', "/>");
						d += 2;
						// The flag stops the check below from tagging a second '>' that directly
						// follows "/>".
						i = true;
						break;
					}
					else
					{
						c.Append(MarkdownWebseite.Maskiere(e.ToString()));
						d++;
					}
				}
				if (!i && d < b.Length && b[d] == '>') // Finish the <xml> line.
				{
					Hebe(c, 't', ">");
					d++;
				}
			}
			else
			{
				// b[d] is not '<' here, so e > d and every pass moves forward.
				int e = b.IndexOf('<', d);
				if (e < 0) e = b.Length;
				c.Append(MarkdownWebseite.Maskiere(b[d..e]));
				d = e;
			}
		}
	}

	/// <summary>Enthalte die häufigsten WAT-Schlüsselwörter zur Schlüsselworthervorhebung im <see cref="HervorhebungWat"/>.</summary>
	private static readonly HashSet<string> was = new(StringComparer.Ordinal)
	{
		"i32", "i32.add", "i32.and", "i32.ceil_f32_s", "i32.ceil_f32_u", "i32.const", "i32.div_s",
		"i32.div_u", "i32.eq", "i32.ge_s", "i32.ge_u", "i32.gt_s", "i32.gt_u", "i32.le_s", "i32.le_u",
		"i32.load", "i32.loop", "i32.lt_s", "i32.lt_u", "i32.mem", "i32.mul", "i32.ne", "i32.neg",
		"i32.or", "i32.remainder", "i32.rern_u", "i32.set", "i32.shl", "i32.shr_s", "i32.shr_u",
		"i32.store", "i32.sub", "i32.toggle", "i32.wrap_i64", "i32.xor"
	};

	/// <summary>Erstelle die <paramref name="c"/>-Hervorhebung aus dem <paramref name="b"/>.</summary>
	private static void HervorhebungWat(string b, StringBuilder c)
	{
		int d = 0;
		while (d < b.Length)
		{
			char e = b[d];
			if (e == '/' && d + 1 < b.Length && b[d + 1] == '/') // Linecomment.
			{
				// The newline stays outside the comment span and is written later as a plain
				// character.
				int f = b.IndexOf('\n', d);
				if (f < 0) f = b.Length;
				Hebe(c, 'c', b[d..f]);
				d = f;
			}
			else if (e == '/' && d + 1 < b.Length && b[d + 1] == '*') // Blockcomment.
			{
				int f = b.IndexOf("*/", d + 2, StringComparison.Ordinal);
				f = f < 0 ? b.Length : f + 2;
				Hebe(c, 'c', b[d..f]);
				d = f;
			}
			else if (e is '"' or '\'') // String/Char.
			{
				int f = d + 1;
				while (f < b.Length && (b[f] != e && b[f] != '\n'))
				{
					// A backslash also skips the next character, which may step past the end.
					f += b[f] == '\\' ? 2 : 1;
				}
				// Clamps f after an escape at the end and includes the closing quote.
				f = Math.Min(b.Length, f + 1);
				Hebe(c, 's', b[d..f]);
				d = f;
			}
			else if (char.IsLetter(e) || e == '_') // Identifier/Keyword.
			{
				int f = d;
				while (f < b.Length && (char.IsLetterOrDigit(b[f]) || b[f] is '_' or '.'))
				{
					f++;
				}
				string g = b[d..f];

				if (was.Contains(g))
					Hebe(c, 'k', g);
				else
					c.Append(MarkdownWebseite.Maskiere(g));
				d = f;
			}
			else
			{
				c.Append(MarkdownWebseite.Maskiere(e.ToString()));
				d++;
			}
		}
	}
}
