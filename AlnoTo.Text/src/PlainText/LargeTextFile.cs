using System;
using System.Collections.Generic;
using System.IO;

namespace AlnoTo.Text.PlainText;

/// <summary>
/// En radspann i filen: byteposition i <see cref="LargeTextIndex.Path"/> och råa radens längd
/// (radbrytningen ingår inte).
/// </summary>
public readonly record struct LargeTextLineSpan(long ByteOffset, int ByteLength);

/// <summary>
/// En träff vid sektionerad sökning — raden är 1-baserad.
/// </summary>
public readonly record struct LargeTextMatch(int Line, int Column, int Length);

/// <summary>
/// Radindex över en stor textfil. Filen läses strömmande och ALDRIG hålls i minnet som hel
/// <c>string</c>: bara ett radindex (start+längd per rad) byggs, plus fillängd och avkodar-info.
/// Bygget är O(filstorlek) i tid men O(antal rader) i minne.
/// </summary>
public sealed class LargeTextIndex
{
	internal LargeTextIndex(
		string path,
		TextEncodingKind encoding,
		int byteOrderMarkLength,
		long totalBytes,
		IReadOnlyList<LargeTextLineSpan> lines)
	{
		Path = path;
		Encoding = encoding;
		ByteOrderMarkLength = byteOrderMarkLength;
		TotalBytes = totalBytes;
		Lines = lines;
	}

	/// <summary>Filsökvägen indexet byggdes från.</summary>
	public string Path { get; }

	/// <summary>Kodningen läsningen avkodar med (detekterad eller angiven).</summary>
	public TextEncodingKind Encoding { get; }

	/// <summary>Längden på BOM:en i filens början (0 om ingen BOM).</summary>
	public int ByteOrderMarkLength { get; }

	/// <summary>Filens storlek i bytes.</summary>
	public long TotalBytes { get; }

	/// <summary>Radspannen i radordning; antalet radbrytningar + 1 (tom fil ger inga rader).</summary>
	public IReadOnlyList<LargeTextLineSpan> Lines { get; }

	/// <summary>Antal rader (1-baserat högsta radnummer).</summary>
	public int LineCount => Lines.Count;
}

/// <summary>
/// Strömmande radåtkomst och sektionerad sökning för filer större än minnet medger — t.ex.
/// multi-gigabyte-loggar. Radbrytningar <c>\n</c>, <c>\r\n</c> och klassiska Mac-brytningar
/// <c>\r</c> räknas. En avslutande radbrytning ger en tom sista rad.
/// </summary>
public static class LargeTextFile
{
	// Läs-/arbetsbuffert: stor nog för att amortera syscall-kostnaden, liten nog för obetydligt minne
	private const int StandardAbschnittsGroesse = 64 * 1024;

	// Standardöverlapp vid sökning, i rader — ska minst rymma längsta förväntade patternet
	// mätt i rader
	private const int StandardUeberlappungsZeilen = 2;

	/// <summary>
	/// Bygg ett radindex genom strömmande avsökning i bitar om <paramref name="sectionSizeBytes"/>
	/// byte. Kodningen detekteras från filens början när <paramref name="encoding"/> är
	/// <see langword="null"/>; BOM-längden tas alltid från detektionen. Radbrytningar söks per
	/// kodenhet (1, 2 eller 4 byte). Står ett ensamt <c>\r</c> sist i en bit avgörs radbrytningen
	/// först när nästa bit eller filens slut syns — annars skulle ett <c>\r\n</c> över bitgränsen
	/// räknas som två radbrytningar.
	/// </summary>
	public static LargeTextIndex BuildIndex(
		string path,
		TextEncodingKind? encoding = null,
		int sectionSizeBytes = StandardAbschnittsGroesse)
	{
		ArgumentException.ThrowIfNullOrEmpty(path);
		if (sectionSizeBytes < 1)
		{
			// Non-positive sizes fall back to the default rather than throwing.
			sectionSizeBytes = StandardAbschnittsGroesse;
		}

		using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		var totalBytes = fs.Length;

		// Kodning + BOM-längd bestäms från filens början (högst 64 KB). Ensam kan BOM:en inte
		// skilja UTF-32LE från UTF-16LE (de delar BOM FF FE), därav sonden.
		var probeCount = (int)Math.Min(totalBytes, 64L * 1024);
		var probe = new byte[probeCount];
		// probeCount never exceeds the file length, so this read cannot hit end of file.
		fs.ReadExactly(probe, 0, probeCount);
		var detection = TextEncodingDetector.Detect(probe);
		var kodning = encoding ?? detection.Kind;
		// The BOM length comes from detection even when an encoding is passed, so a forced
		// encoding never changes where scanning starts.
		var bomLangd = detection.ByteOrderMarkLength;

		var unitWidth = UnitWidthFor(kodning);
		var bigEndian = IsBigEndian(kodning);
		var lineUnits = ScanLines(fs, bomLangd, totalBytes, unitWidth, bigEndian, sectionSizeBytes);
		return new LargeTextIndex(path, kodning, bomLangd, totalBytes, lineUnits);
	}

	/// <summary>
	/// Läs raden med radnumret <paramref name="lineNumber"/> (1-baserat) — utan radbrytning och
	/// med indexets kodning avkodad. Talet klampas till <c>1..LineCount</c>; en fil utan rader
	/// ger tom sträng. Filen öppnas, läses och stängs per anrop.
	/// </summary>
	public static string GetLine(LargeTextIndex index, int lineNumber)
	{
		ArgumentNullException.ThrowIfNull(index);
		if (index.LineCount == 0)
		{
			return string.Empty;
		}

		using var fs = new FileStream(index.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		return ReadLine(fs, index, ClampLine(index, lineNumber));
	}

	/// <summary>
	/// Läs upp till <paramref name="count"/> rader från <paramref name="startLine"/> (1-baserat,
	/// klampat) med indexets kodning avkodad — utan radbrytningar. En öppning av filen hålls
	/// för hela batchen, i stället för en öppning per rad.
	/// </summary>
	public static IReadOnlyList<string> GetLines(LargeTextIndex index, int startLine, int count)
	{
		ArgumentNullException.ThrowIfNull(index);
		if (index.LineCount == 0 || count <= 0)
		{
			return Array.Empty<string>();
		}

		var from = ClampLine(index, startLine);
		var through = (int)Math.Min(index.LineCount, (long)from + count - 1);

		using var fs = new FileStream(index.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		var result = new List<string>(through - from + 1);
		for (var lineNumber = from; lineNumber <= through; lineNumber++)
		{
			result.Add(ReadLine(fs, index, lineNumber));
		}
		return result;
	}

	/// <summary>
	/// Sök hela filen sektionsvis: varje sektion omfattar rader upp till ungefär
	/// <paramref name="sectionSizeBytes"/> byte (minst en rad) och läses med
	/// <paramref name="overlapLines"/> rader överlapp på båda sidor, sammanfogade med <c>\n</c>.
	/// En träff räknas bara när dess rad hör till sektionens egna rader, så varje träff förekommer
	/// exakt en gång. Överlappet ska minst rymma patternet mätt i rader, annars kan träffar över
	/// sektionsgränser förloras. Träffarna fås i radordning.
	/// </summary>
	public static IReadOnlyList<LargeTextMatch> Search(
		LargeTextIndex index,
		string pattern,
		TextSearchOptions options,
		int sectionSizeBytes = StandardAbschnittsGroesse,
		int overlapLines = StandardUeberlappungsZeilen)
	{
		ArgumentNullException.ThrowIfNull(index);
		if (string.IsNullOrEmpty(pattern) || index.LineCount == 0)
		{
			return Array.Empty<LargeTextMatch>();
		}

		if (sectionSizeBytes < 1)
		{
			sectionSizeBytes = StandardAbschnittsGroesse;
		}
		if (overlapLines < 0)
		{
			overlapLines = 0;
		}

		using var fs = new FileStream(index.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		var all = new List<LargeTextMatch>();

		var firstLine = 1;
		while (firstLine <= index.LineCount)
		{
			// Sektionens egna rader: summera från first — minst en rad per sektion (en rad som
			// är längre än sektionen ändå hör till sektionen)
			long acc = 0;
			var endExclusive = firstLine;
			while (endExclusive <= index.LineCount && (acc == 0 || acc < sectionSizeBytes))
			{
				acc += index.Lines[endExclusive - 1].ByteLength;
				endExclusive++;
			}

			// Sektionens rader plus överlapp på båda sidor, som en text med \n mellan raderna
			var loadFrom = Math.Max(1, firstLine - overlapLines);
			var loadEndExclusive = Math.Min(index.LineCount + 1, endExclusive + overlapLines);
			var sectionLines = new List<string>(loadEndExclusive - loadFrom);
			for (var lineNumber = loadFrom; lineNumber < loadEndExclusive; lineNumber++)
			{
				sectionLines.Add(ReadLine(fs, index, lineNumber));
			}

			// The file's own line breaks are not in this text; every break between lines appears
			// as a single \n.
			foreach (var m in TextSearch.FindAll(string.Join('\n', sectionLines), pattern, options))
			{
				// Bara träffar på sektionens egna rader — överlappet räknas i grannsektionen
				var fileLine = loadFrom - 1 + m.Line;
				// Matches starting on overlap lines are dropped here and found by the neighbouring
				// section. A match starting on an own line is kept even if it runs into the
				// overlap.
				if (fileLine >= firstLine && fileLine < endExclusive)
				{
					all.Add(new LargeTextMatch(fileLine, m.Column, m.Length));
				}
			}

			firstLine = endExclusive;
		}

		return all;
	}

	private static int ClampLine(LargeTextIndex index, int lineNumber)
	{
		return Math.Clamp(lineNumber, 1, index.LineCount);
	}

	/// <summary>
	/// Läs radens råbyte (utan radbrytning) och avkoda dem med indexets kodning.
	/// </summary>
	private static string ReadLine(FileStream fs, LargeTextIndex index, int lineNumber)
	{
		var span = index.Lines[lineNumber - 1];
		if (span.ByteLength == 0)
		{
			return string.Empty;
		}

		var buffer = new byte[span.ByteLength];
		// ByteOffset is absolute in the file, BOM included, so the stream can seek to it directly.
		fs.Position = span.ByteOffset;
		fs.ReadExactly(buffer);
		return TextEncodingDetector.Decode(buffer, index.Encoding);
	}

	// — radindex —

	private static int UnitWidthFor(TextEncodingKind kind)
	{
		return kind switch
		{
			TextEncodingKind.Utf16Le or TextEncodingKind.Utf16Be => 2,
			TextEncodingKind.Utf32Le or TextEncodingKind.Utf32Be => 4,
			_ => 1
		};
	}

	private static bool IsBigEndian(TextEncodingKind kind)
	{
		return kind == TextEncodingKind.Utf16Be || kind == TextEncodingKind.Utf32Be;
	}

	/// <summary>
	/// Läs en kodenhet (1–4 byte) som osignerat värde med angiven byteordning.
	/// </summary>
	private static uint ReadUnit(byte[] buffer, int offset, int width, bool bigEndian)
	{
		uint value = 0;
		if (bigEndian)
		{
			for (var i = 0; i < width; i++)
			{
				// Example: bytes 0D 00 with width 2 give 0x0D little-endian but 0x0D00 big-endian.
				value = (value << 8) | buffer[offset + i];
			}
		}
		else
		{
			for (var i = width - 1; i >= 0; i--)
			{
				value = (value << 8) | buffer[offset + i];
			}
		}

		return value;
	}

	private static IReadOnlyList<LargeTextLineSpan> ScanLines(
		FileStream fs,
		long contentStart,
		long totalBytes,
		int unitWidth,
		bool bigEndian,
		int sectionSizeBytes)
	{
		var lineUnits = new List<LargeTextLineSpan>();
		// An empty file, or one holding only the BOM, yields no lines; otherwise at least one line
		// is always added.
		if (totalBytes <= contentStart)
		{
			return lineUnits;
		}

		fs.Position = contentStart;
		// Buffertens längd är ett multiplum av kodenheten — teckenpar ska kunna ligga hel-
		// rättat mot bufferten, men står ett ensamt `\r` sist avgörs det i nästa lap (se
		// kommentaren vid BuildIndex).
		var buffer = new byte[Math.Max(unitWidth * 4, sectionSizeBytes / unitWidth * unitWidth)];
		var carry = Array.Empty<byte>();
		var carryPosition = contentStart;
		var lineStart = contentStart;
		var eofReached = false;

		while (!eofReached)
		{
			var read = fs.Read(buffer, 0, buffer.Length);
			// Only a zero-byte Read means end of file; short reads are normal. The extra pass with
			// an empty read lets a held \r resolve as a lone CR.
			eofReached = read == 0;

			byte[] combined;
			if (carry.Length == 0)
			{
				// Using buffer unsliced works only because the carry is taken with a range, which
				// copies the bytes before the next Read overwrites buffer.
				combined = read == buffer.Length ? buffer : buffer[..read];
			}
			else
			{
				combined = new byte[carry.Length + read];
				Buffer.BlockCopy(carry, 0, combined, 0, carry.Length);
				Buffer.BlockCopy(buffer, 0, combined, carry.Length, read);
			}

			var position = 0;
			while (position + unitWidth <= combined.Length)
			{
				var absolutePosition = carryPosition + position;
				var unit = ReadUnit(combined, position, unitWidth, bigEndian);
				// The whole code unit is compared, so a 0x0D byte inside a wider UTF-16 or UTF-32
				// character is not taken as a break.
				if (unit == '\r')
				{
					if (position + (2 * unitWidth) <= combined.Length)
					{
						// `\r\n` som teckenpar — hoppa förbi LF så att inte dubbelräknas
						var maybeLf = ReadUnit(combined, position + unitWidth, unitWidth, bigEndian);
						if (maybeLf == '\n')
						{
							lineUnits.Add(NeueZeile(lineStart, absolutePosition));
							lineStart = absolutePosition + (2 * unitWidth);
							position += 2 * unitWidth;
						}
						else
						{
							lineUnits.Add(NeueZeile(lineStart, absolutePosition));
							lineStart = absolutePosition + unitWidth;
							position += unitWidth;
						}
						continue;
					}

					// `\r` vid bufferts slutgräns — avgör inte radbrytningen förrän nästa bit
					// (eller filens slut) syns: kommer ett `\n` rätt efter är det samma teckenpar
					// och ska inte ge en ny tom rad.
					if (!eofReached)
					{
						// Leaving position on the \r makes it the first byte of the carry, so it
						// is read again together with the next chunk.
						break;
					}

					lineUnits.Add(NeueZeile(lineStart, absolutePosition));
					lineStart = absolutePosition + unitWidth;
					position += unitWidth;
					continue;
				}

				if (unit == '\n')
				{
					lineUnits.Add(NeueZeile(lineStart, absolutePosition));
					lineStart = absolutePosition + unitWidth;
					position += unitWidth;
					continue;
				}

				position += unitWidth;
			}

			// Kvarstående (för kort för att vara hel kodenhet, eller en avgörande `\r`) — läggs
			// först i nästa lap: i slutlapen ger loopen inget mer, och arrayen slopas med loopen.
			carry = combined[position..];
			// carryPosition must stay the file offset of combined[0] for the next pass, because
			// every absolutePosition is derived from it.
			carryPosition += position;
		}

		// Sista raden — tom sista rad om filen slutar på radbrytning. En ensam `\r` i
		// scanningens slut avgörs alltid (EOF finns kvar), så `carry` rymmer högst
		// unitWidth − 1 byte.
		lineUnits.Add(NeueZeile(lineStart, totalBytes));
		return lineUnits;
	}

	private static LargeTextLineSpan NeueZeile(long start, long endeExklusiv)
	{
		// checked: a line longer than int.MaxValue bytes throws OverflowException instead of
		// wrapping to a negative length.
		return new LargeTextLineSpan(start, checked((int)(endeExklusiv - start)));
	}
}
