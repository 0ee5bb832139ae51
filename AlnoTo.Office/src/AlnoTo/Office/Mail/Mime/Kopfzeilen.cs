/*
 * Turns MIME header values into text and back: Dekodiere and Kodiere handle RFC 2047 encoded
 * words, Adressen and Adresse parse and format mailbox lists, and the two Datum overloads parse
 * and format RFC 2822 dates. Byte-level Base64, Quoted-Printable and charset lookup are delegated
 * to Codec. The two sides are built to undo each other: Hinzufuegen runs Dekodiere on display
 * names and reverses the quoting that Adresse applies, and Adresse calls Kodiere for non-ASCII
 * names. The only shared state is the read-only Monate table.
 */
namespace AlnoTo.Office.Mail.Mime
{
	using PstStorage;
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Codierung, Decodierung und Formatierung von Kopfzeilen nach <c>RFC2047</c> (Wörter) und <c>RFC2822</c> (Adressen, Datum)
	/// </summary>
	public static partial class Kopfzeilen
	{
		/// <summary>
		/// Upper limit of UTF-8 bytes per encoded word in Kodiere; 39 is a multiple of 3, so a full
		/// chunk becomes exactly 52 Base64 characters with no padding.
		/// </summary>
		private const int MaxWortBytes = 39;

		/// <summary>
		/// Decodiert Wörter nach <c>RFC2047</c>, per Konvention <c>=?zeichensatz?Q?text?=</c> mit den Varianten für <c>B</c> und <c>q</c>; andere Wörter bleiben unverändert.
		/// </summary>
		public static string Dekodiere(string wert)
		{
			ArgumentNullException.ThrowIfNull(wert);
			// Quick exit: text without the marker string from the table cannot hold an encoded
			// word, so it is returned as is and the regex never runs.
			if (!wert.Contains(Localization.StringTable.GetString4(), StringComparison.Ordinal))
			{
				return wert;
			}

			var ergebnis = new StringBuilder();
			var position = 0;
			Match? zuletzt = null;
			foreach (Match match in KodiertesWort().Matches(wert))
			{
				// Raw text between the end of the previous match (or the start) and this match,
				// e.g. the single space between two adjacent encoded words.
				var zwischen = wert[position..match.Index];
				var dekodiert = DekodiereWort(match);
				// Per RFC 2047, whitespace that only separates two encoded words that both decode
				// is dropped, so words split by Kodiere join back without a gap; if either word
				// fails to decode, the gap is kept. The previous word is decoded a second time
				// here to learn that.
				if (zuletzt is not null &&
					zwischen.All(char.IsWhiteSpace) &&
					DekodiereWort(zuletzt) is not null &&
					dekodiert is not null)
				{
					// Leerraum zwischen zwei codierten Wörtern entfällt
				}
				else
				{
					ergebnis.Append(zwischen);
				}

				// A word whose charset does not resolve stays in its raw encoded form.
				ergebnis.Append(dekodiert ?? match.Value);
				position = match.Index + match.Length;
				zuletzt = match;
			}

			// Appends whatever follows the last match, or the whole input when nothing matched.
			return ergebnis.Append(wert[position..]).ToString();
		}

		/// <summary>
		/// Groups: 1 is the charset (no '?' or whitespace), 2 is the encoding letter B or Q in
		/// either case, 3 is the payload, which may be empty.
		/// </summary>
		[GeneratedRegex(@"=\?([^?\s]+)\?([BbQq])\?([^?\s]*)\?=")]
		private static partial Regex KodiertesWort();

		private static string? DekodiereWort(Match match)
		{
			// A null result makes Dekodiere keep the raw word.
			var enc = Codec.GetEncoding(match.Groups[1].Value);
			if (enc is null)
			{
				return null;
			}

			var payload = Encoding.ASCII.GetBytes(match.Groups[3].Value);
			var kodierung = match.Groups[2].Value;
			// The regex admits only B, b, Q or q, so a letter equal to either table string decodes
			// as Base64 and every other letter as Quoted-Printable in Q mode, where '_' means a
			// space.
			payload = kodierung == Localization.StringTable.GetString602() || kodierung == Localization.StringTable.GetString334()
				? Codec.DecodeBase64(payload)
				: Codec.DecodeQuotedPrintable(payload, true);
			return enc.GetString(payload);
		}

		/// <summary>
		/// Kodiert Text nach <c>RFC2047</c> als UTF-8-Wörter <c>=?UTF-8?B?…?=</c> mit einer Länge von höchstens 75 Zeichen je Wort; reiner ASCII-Text (ohne <c>=?</c>) bleibt unverändert.
		/// </summary>
		public static string Kodiere(string text)
		{
			ArgumentNullException.ThrowIfNull(text);
			// Only printable ASCII from space to '~' without the marker passes through unchanged;
			// a tab, newline or any non-ASCII character forces encoding.
			if (text.All(c => c >= ' ' && c <= '~') && !text.Contains(Localization.StringTable.GetString4(), StringComparison.Ordinal))
			{
				return text;
			}

			var wörter = new List<string>();
			var chunk = new StringBuilder();
			var bytes = 0;
			for (var i = 0; i < text.Length; i++)
			{
				// A high surrogate with a following char is taken together with it, so a
				// supplementary character is never split across two words.
				var large = char.IsHighSurrogate(text[i]) && i + 1 < text.Length;
				var takes = Encoding.UTF8.GetByteCount(text.AsSpan(i, large ? 2 : 1));
				// Starts a new word when this character would push the chunk past MaxWortBytes;
				// the length check keeps an empty chunk from being emitted. Example: 'ä' is 2
				// UTF-8 bytes, so 19 of them fill 38 bytes and the 20th (40 > 39) starts a second
				// word.
				if (bytes + takes > MaxWortBytes && chunk.Length > 0)
				{
					wörter.Add(EncodeWord(chunk.ToString()));
					_ = chunk.Clear();
					bytes = 0;
				}

				_ = chunk.Append(text, i, large ? 2 : 1);
				bytes += takes;
				i += large ? 1 : 0;
			}

			if (chunk.Length > 0)
			{
				wörter.Add(EncodeWord(chunk.ToString()));
			}

			// Words are joined by single spaces, which Dekodiere removes again between decodable
			// words.
			return string.Join(' ', wörter);
		}

		/// <summary>
		/// Wraps the Base64 of the chunk's UTF-8 bytes in a prefix and suffix string from the
		/// table.
		/// </summary>
		internal static string EncodeWord(string chunk) => Localization.StringTable.GetString628() + Convert.ToBase64String(Encoding.UTF8.GetBytes(chunk)) + Localization.StringTable.GetString5();

		/// <summary>
		/// Decodiert Adressangaben im Format <c>Name &lt;adresse&gt;</c>, als blanke Angaben oder als eine mit <c>,</c> oder <c>;</c> verbundene Liste.
		/// </summary>
		public static IReadOnlyList<MimeAdresse> Adressen(string wert)
		{
			ArgumentNullException.ThrowIfNull(wert);
			List<MimeAdresse> ergebnis = [];
			var puffer = new StringBuilder();
			var zeichenkette = false;
			var adresse = false;
			// Nesting depth of parenthesised comments; comment text is never copied into the
			// buffer.
			var kommentar = 0;
			for (var i = 0; i < wert.Length; i++)
			{
				var zeichen = wert[i];
				if (zeichenkette)
				{
					switch (zeichen)
					{
						// Inside a quoted string a backslash and the char after it are copied
						// together, so an escaped quote does not end the string; removing the
						// quotes is left to Hinzufuegen.
						case '\\' when i + 1 < wert.Length:
							_ = puffer.Append(zeichen).Append(wert[++i]);
							break;
						case '"':
							zeichenkette = false;
							_ = puffer.Append(zeichen);
							break;
						default:
							_ = puffer.Append(zeichen);
							break;
					}
				}
				else if (kommentar > 0)
				{
					// Nested parentheses raise and lower the depth; the comment ends when the
					// depth returns to zero.
					kommentar += zeichen switch
					{
						'(' => 1,
						')' => -1,
						_ => 0,
					};
				}
				else
				{
					switch (zeichen)
					{
						case '"':
							zeichenkette = true;
							_ = puffer.Append(zeichen);
							break;
						case '(':
							kommentar = 1;
							break;
						case '<':
							adresse = true;
							_ = puffer.Append(zeichen);
							break;
						case '>':
							adresse = false;
							_ = puffer.Append(zeichen);
							break;
						// A colon outside angle brackets ends a group name, so the label before it
						// is discarded and the group's members are parsed as ordinary entries.
						case ':' when !adresse:
							_ = puffer.Clear();
							break;
						case ',' or ';' when !adresse:
							Hinzufuegen(puffer.ToString(), ergebnis);
							_ = puffer.Clear();
							break;
						default:
							_ = puffer.Append(zeichen);
							break;
					}
				}
			}

			// The last entry has no trailing separator, so it is flushed here; an empty buffer is
			// ignored by Hinzufuegen.
			Hinzufuegen(puffer.ToString(), ergebnis);
			return ergebnis;
		}

		/// <summary>
		/// Formatiert einen Namen samt Adresse – Adresse in <c>&lt;</c> und <c>&gt;</c>, sonderzeichenhaltige Namen in Anführungszeichen, Nicht-ASCII-Namen nach <c>RFC2047</c> codiert.
		/// </summary>
		public static string Adresse(MimeAdresse a)
		{
			ArgumentNullException.ThrowIfNull(a);
			// Without a name, only the bare address is returned, with no angle brackets.
			if (a.Name.Length == 0)
			{
				return a.Mail;
			}

			// Printable-ASCII names go out verbatim unless they hold one of the listed specials.
			// Such names are quoted after two ordinal replacements, which Hinzufuegen reverses in
			// the opposite order. Any other name becomes RFC 2047 words via Kodiere.
			return (a.Name.All(c => c >= ' ' && c <= '~')
				? a.Name.IndexOfAny([',', ';', '<', '>', '@', '(', ')', '"', ':', '.', '[', ']', '\\']) >= 0
					? Localization.StringTable.GetString174() + a.Name.Replace(Localization.StringTable.GetString186(), Localization.StringTable.GetString187(), StringComparison.Ordinal).Replace(Localization.StringTable.GetString174(), Localization.StringTable.GetString601(), StringComparison.Ordinal) + Localization.StringTable.GetString174()
					: a.Name
				: Kodiere(a.Name)) + Localization.StringTable.GetString604() + a.Mail + Localization.StringTable.GetString605();
		}

		/// <summary>
		/// Twelve month tokens indexed 0 to 11. Datum(string) compares them to the lower-cased
		/// first three letters of the month field, and Datum(DateTimeOffset) upper-cases their
		/// first letter for output.
		/// </summary>
		private static readonly string[] Monate = [Localization.StringTable.GetString616(), Localization.StringTable.GetString617(), Localization.StringTable.GetString618(), Localization.StringTable.GetString619(), Localization.StringTable.GetString620(), Localization.StringTable.GetString621(), Localization.StringTable.GetString622(), Localization.StringTable.GetString623(), Localization.StringTable.GetString624(), Localization.StringTable.GetString625(), Localization.StringTable.GetString626(), Localization.StringTable.GetString627()];

		/// <summary>
		/// Decodiert ein Datum im RFC-2822-Stil, mit oder ohne Wochentag, auch mit zweistelligen Jahren und nordamerikanischen Zonenkürzeln.
		/// </summary>
		public static DateTimeOffset? Datum(string wert)
		{
			ArgumentNullException.ThrowIfNull(wert);
			// After a regex replacement from the table (limited to one second), commas become
			// spaces and the value is split on whitespace, so a comma after the weekday does not
			// shift token positions.
			var teile = Regex.Replace(wert, Localization.StringTable.GetString606(), Localization.StringTable.GetString315(), RegexOptions.None, TimeSpan.FromSeconds(1)).Replace(',', ' ').Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
			// A leading token of at least three chars that starts with a letter is taken as the
			// weekday and skipped; day, month, year and time must then follow.
			var erster = teile.Length > 0 && teile[0].Length >= 3 && char.IsLetter(teile[0][0]) ? 1 : 0;
			int m;
			// NumberStyles.None accepts only plain digits, so a sign or stray letter in the day or
			// year makes the whole value unparsable.
			if (teile.Length < erster + 4 ||
				!int.TryParse(teile[erster], NumberStyles.None, CultureInfo.InvariantCulture, out var tag) ||
				(m = Array.IndexOf(Monate, teile[erster + 1].ToLowerInvariant().Substring(0, Math.Min(3, teile[erster + 1].Length)))) < 0 ||
				!int.TryParse(teile[erster + 2], NumberStyles.None, CultureInfo.InvariantCulture, out var jahr))
			{
				return null;
			}

			// Two-digit years are windowed: 0 to 49 become 2000 to 2049 and 50 to 99 become 1950
			// to 1999, e.g. 24 → 2024 and 87 → 1987.
			if (jahr < 100)
			{
				jahr += jahr < 50 ? 2000 : 1900;
			}

			// The time field needs hours and minutes; seconds are optional and default to 0.
			var zeit = teile[erster + 3].Split(':');
			if (zeit.Length < 2 || !int.TryParse(zeit[0], NumberStyles.None, CultureInfo.InvariantCulture, out var stunde) || !int.TryParse(zeit[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minute))
			{
				return null;
			}

			var sekunde = zeit.Length > 2 && int.TryParse(zeit[2], NumberStyles.None, CultureInfo.InvariantCulture, out var s) ? s : 0;
			// The zone is optional; without a fifth field the offset is zero.
			var versatz = teile.Length > erster + 4 ? ParseOffset(teile[erster + 4]) : TimeSpan.Zero;
#pragma warning disable CA1031
			try
			{
				// A leap second 60 is clamped to 59; an impossible date such as day 31 in a 30-day
				// month, or an out-of-range hour, raises ArgumentOutOfRangeException and yields
				// null.
				return new DateTimeOffset(jahr, m + 1, tag, stunde, minute, Math.Min(sekunde, 59), versatz ?? TimeSpan.Zero);
			}
			catch (ArgumentOutOfRangeException)
			{
			}
#pragma warning restore CA1031
			return null;
		}

		/// <summary>
		/// Formatiert ein Datum im RFC-2822-Stil.
		/// </summary>
		public static string Datum(DateTimeOffset datum)
		{
			// Seven day names indexed by DayOfWeek, which counts from Sunday as 0.
			string[] wochentage = [Localization.StringTable.GetString607(), Localization.StringTable.GetString608(), Localization.StringTable.GetString609(), Localization.StringTable.GetString610(), Localization.StringTable.GetString611(), Localization.StringTable.GetString612(), Localization.StringTable.GetString613()];
			var versatz = datum.Offset;
			// The offset's hours and minutes are written without sign after a sign string chosen
			// by the offset. Example: -01:30 gives the negative sign string, then 1 and 30 in the
			// table's number format.
			var zone = (versatz < TimeSpan.Zero ? Localization.StringTable.GetString177() : Localization.StringTable.GetString176()) + Math.Abs(versatz.Hours).ToString(Localization.StringTable.GetString614(), CultureInfo.InvariantCulture) + Math.Abs(versatz.Minutes).ToString(Localization.StringTable.GetString614(), CultureInfo.InvariantCulture);
			string monat = char.ToUpperInvariant(Monate[datum.Month - 1][0]) + Monate[datum.Month - 1][1..];
			// Assembles weekday, unpadded day of month, month, the table-formatted year and time,
			// and the zone, separated by table strings.
			return wochentage[(int)datum.DayOfWeek] + Localization.StringTable.GetString584() + datum.Day.ToString(CultureInfo.InvariantCulture) + Localization.StringTable.GetString315() + monat + Localization.StringTable.GetString315() + datum.ToString(Localization.StringTable.GetString615(), CultureInfo.InvariantCulture) + Localization.StringTable.GetString315() + zone;
		}

		internal static TimeSpan? ParseOffset(string angabe)
		{
			// A numeric zone is a sign plus four digits: hours are zahl / 100 and minutes zahl %
			// 100, so '-0130' gives 130 → 1 h 30 min, negated to -01:30.
			if (angabe.Length == 5 && angabe[0] is '+' or '-' && int.TryParse(angabe.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var zahl))
			{
				var versatz = new TimeSpan(zahl / 100, zahl % 100, 0);
				return angabe[0] is '-' ? -versatz : versatz;
			}

			// Other tokens are matched upper-cased against North American zone abbreviations with
			// offsets from -4 to -8 hours.
			var kuerzel = angabe.ToUpperInvariant();
			if (kuerzel == Localization.StringTable.GetString629())
			{
				return TimeSpan.FromHours(-4);
			}

			if (kuerzel == Localization.StringTable.GetString630() || kuerzel == Localization.StringTable.GetString631())
			{
				return TimeSpan.FromHours(-5);
			}

			if (kuerzel == Localization.StringTable.GetString632() || kuerzel == Localization.StringTable.GetString633())
			{
				return TimeSpan.FromHours(-6);
			}

			if (kuerzel == Localization.StringTable.GetString634() || kuerzel == Localization.StringTable.GetString635())
			{
				return TimeSpan.FromHours(-7);
			}

			if (kuerzel == Localization.StringTable.GetString636())
			{
				return TimeSpan.FromHours(-8);
			}

			// An unknown abbreviation or a malformed numeric zone gives offset zero rather than
			// null.
			return TimeSpan.Zero;
		}

		private static void Hinzufuegen(string puffer, List<MimeAdresse> adressen)
		{
			var text = puffer.Trim();
			if (text.Length == 0)
			{
				return;
			}

			// The last '<' with a later '>' marks the address part; everything before it is the
			// display name.
			var spitzAuf = text.LastIndexOf('<');
			var spitzZu = text.LastIndexOf('>');
			if (spitzAuf >= 0 && spitzZu > spitzAuf)
			{
				var name = text[..spitzAuf].Trim();
				if (name.Length >= 2 && name[0] == '"' && name[^1] == '"')
				{
					// Strips the surrounding quotes and reverses the two replacements that Adresse
					// applied when quoting.
					name = name[1..^1].Replace(Localization.StringTable.GetString601(), Localization.StringTable.GetString174(), StringComparison.Ordinal).Replace(Localization.StringTable.GetString187(), Localization.StringTable.GetString186(), StringComparison.Ordinal);
				}

				adressen.Add(new(Dekodiere(name).Trim(), text[(spitzAuf + 1)..spitzZu].Trim()));
				return;
			}

			// Without angle brackets, an entry is kept only if it contains '@', so leftovers such
			// as plain words are dropped.
			if (text.Contains('@', StringComparison.Ordinal))
			{
				adressen.Add(new(Localization.StringTable.GetString59(), text.Trim('"')));
			}
		}
	}
}
