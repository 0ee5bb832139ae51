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

	/// <summary>Hebe in der <paramref name="html"/> auf das <paramref name="art"/> hin in das <paramref name="text"/> hinein hervor.</summary>
	private static void Hebe(StringBuilder html, char art, string text)
	{
		html.Append("<h").Append(art).Append('>')
		 .Append(MarkdownWebseite.Maskiere(text))
		 .Append("</h").Append(art).Append('>');
	}

	/// <summary>Erstelle die <paramref name="html"/>-Hervorhebung aus dem <paramref name="code"/>.</summary>
	private static void HervorhebungXML(string code, StringBuilder html)
	{
		int d = 0;
		while (d < code.Length)
		{
			// Unclosed comments run to the end of the text, so "<!-- a" is highlighted whole.
			if (code.AsSpan(d).StartsWith("<!--", StringComparison.Ordinal)) // Must before HTML/XML if-up.
			{
				int e = code.IndexOf("-->", d + 4, StringComparison.Ordinal);
				int f = e < 0 ? code.Length : e + 3; // Also counting the closing "-->".
				Hebe(html, 'c', code[d..f]);
				d = f;
			}
			else if (code[d] == '<') // Start the <xml> line.
			{
				// TAG
				int g = d + 1; // Skip "<".
				// "</" and "<?" are highlighted together with the name, e.g. "</div" as one tag
				// span.
				if (g < code.Length && (code[g] == '/' || code[g] == '?')) g++; // Extra length.
				while (g < code.Length && (char.IsLetterOrDigit(code[g]) || code[g] is '-' or '_' or '.' or ':')) g++;
				Hebe(html, 't', code[d..g]);
				d = g;

				bool i = false;
				// Stopping at '<' lets a stray '<' inside a tag start a new tag on the next pass
				// instead of being swallowed.
				while (d < code.Length && code[d] != '>' && code[d] != '<')
				{
					char e = code[d];
					if (e is '"' or '\'')
					{
						// A quote without its closing partner runs to the end of the text.
						int f = code.IndexOf(e, d + 1);
						f = f < 0 ? code.Length : f + 1;
						Hebe(html, 's', code[d..f]);
						d = f;
					}
					else if (char.IsLetter(e) || e == '_')
					{
						int h = d;
						while (h < code.Length && (char.IsLetterOrDigit(code[h]) || code[h] is '-' or '_' or '.' or ':')) h++;
						Hebe(html, 'a', code[d..h]);
						d = h;
					}
					else if (e == '/' && d + 1 < code.Length && code[d + 1] == '>')
					{
						Hebe(html, 't', "/>");
						d += 2;
						// The flag stops the check below from tagging a second '>' that directly
						// follows "/>".
						i = true;
						break;
					}
					else
					{
						html.Append(MarkdownWebseite.Maskiere(e.ToString()));
						d++;
					}
				}
				if (!i && d < code.Length && code[d] == '>') // Finish the <xml> line.
				{
					Hebe(html, 't', ">");
					d++;
				}
			}
			else
			{
				// code[d] is not '<' here, so e > d and every pass moves forward.
				int e = code.IndexOf('<', d);
				if (e < 0) e = code.Length;
				html.Append(MarkdownWebseite.Maskiere(code[d..e]));
				d = e;
			}
		}
	}

	/// <summary>Enthalte die häufigsten WAT-Schlüsselwörter zur Schlüsselworthervorhebung im <see cref="HervorhebungWat"/>.</summary>
	private static readonly HashSet<string> watSchluesselwoerter = new(StringComparer.Ordinal)
	{
		"i32", "i32.add", "i32.and", "i32.ceil_f32_s", "i32.ceil_f32_u", "i32.const", "i32.div_s",
		"i32.div_u", "i32.eq", "i32.ge_s", "i32.ge_u", "i32.gt_s", "i32.gt_u", "i32.le_s", "i32.le_u",
		"i32.load", "i32.loop", "i32.lt_s", "i32.lt_u", "i32.mem", "i32.mul", "i32.ne", "i32.neg",
		"i32.or", "i32.remainder", "i32.rern_u", "i32.set", "i32.shl", "i32.shr_s", "i32.shr_u",
		"i32.store", "i32.sub", "i32.toggle", "i32.wrap_i64", "i32.xor"
	};

	/// <summary>Erstelle die <paramref name="html"/>-Hervorhebung aus dem <paramref name="code"/>.</summary>
	private static void HervorhebungWat(string code, StringBuilder html)
	{
		int d = 0;
		while (d < code.Length)
		{
			char e = code[d];
			if (e == '/' && d + 1 < code.Length && code[d + 1] == '/') // Linecomment.
			{
				// The newline stays outside the comment span and is written later as a plain
				// character.
				int f = code.IndexOf('\n', d);
				if (f < 0) f = code.Length;
				Hebe(html, 'c', code[d..f]);
				d = f;
			}
			else if (e == '/' && d + 1 < code.Length && code[d + 1] == '*') // Blockcomment.
			{
				int f = code.IndexOf("*/", d + 2, StringComparison.Ordinal);
				f = f < 0 ? code.Length : f + 2;
				Hebe(html, 'c', code[d..f]);
				d = f;
			}
			else if (e is '"' or '\'') // String/Char.
			{
				int f = d + 1;
				while (f < code.Length && (code[f] != e && code[f] != '\n'))
				{
					// A backslash also skips the next character, which may step past the end.
					f += code[f] == '\\' ? 2 : 1;
				}
				// Clamps f after an escape at the end and includes the closing quote.
				f = Math.Min(code.Length, f + 1);
				Hebe(html, 's', code[d..f]);
				d = f;
			}
			else if (char.IsLetter(e) || e == '_') // Identifier/Keyword.
			{
				int f = d;
				while (f < code.Length && (char.IsLetterOrDigit(code[f]) || code[f] is '_' or '.'))
				{
					f++;
				}
				string g = code[d..f];

				if (watSchluesselwoerter.Contains(g))
					Hebe(html, 'k', g);
				else
					html.Append(MarkdownWebseite.Maskiere(g));
				d = f;
			}
			else
			{
				html.Append(MarkdownWebseite.Maskiere(e.ToString()));
				d++;
			}
		}
	}
}
