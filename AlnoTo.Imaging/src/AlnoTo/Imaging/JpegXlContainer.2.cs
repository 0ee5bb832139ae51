namespace AlnoTo.Imaging;

/// <summary>
/// Der JPEG-XL-Behaelter (Container) und das blosse Codestream-Format.
/// </summary>
/// <remarks>
/// <para>
/// JPEG XL kennt zwei Verpackungen. Ein <b>blosser Codestream</b> beginnt mit den zwei
/// Bytes 0xFF 0x0A und ist der nackte verlustfreie oder verlustbehaftete Abtastwertstrom.
/// Der <b>Behaelter</b> verpackt Metadaten und eingebettete Codestreams als boxenfoermige
/// Unterstrukturen, die wie in ISO BMFF von einem Typcode und einer Laenge gekennzeichnet sind.
/// </para>
/// <para>
/// Die Laenge <c>0</c> steht fuer „reicht bis zum Dateiende", die Laenge <c>1</c> fuer einen
/// folgenden 64-Bit-Wert.
/// </para>
/// </remarks>
public static class JpegXlContainer
{
	/// <summary>Signaturbox 0x00,0x00,0x00,0x0C,'J','X','L',' ',0x0D,0x0A,0x87,0x0A.</summary>
	private static ReadOnlySpan<byte> BehaelterSignatur => [0x00, 0x00, 0x00, 0x0C, 0x4A, 0x58, 0x4C, 0x20, 0x0D, 0x0A, 0x87, 0x0A];

	/// <summary>Ob die Bytes einen JPEG-XL-Codestream oder einen zugehoerigen Behaelter sind.</summary>
	public static bool IsJpegXl(ReadOnlySpan<byte> daten)
		=> IsBareCodestream(daten) || IsContainer(daten);

	/// <summary>Ob die Bytes mit der Codestream-Signatur 0xFF 0x0A beginnen.</summary>
	public static bool IsBareCodestream(ReadOnlySpan<byte> daten)
		=> daten.Length >= 2 && daten[0] == 0xFF && daten[1] == 0x0A;

	/// <summary>Ob die Bytes mit der Behaelter-Signatur beginnen.</summary>
	public static bool IsContainer(ReadOnlySpan<byte> daten)
		=> daten.Length >= BehaelterSignatur.Length
			&& daten[..BehaelterSignatur.Length].SequenceEqual(BehaelterSignatur);

	/// <summary>
	/// Liefert den Codestream aus einer Datei, gleichgueltig ob sie ihn nackt oder in einem
	/// Behaelter traegt.
	/// </summary>
	/// <remarks>
	/// Im Behaelter heisst der Codestream <c>jxlc</c> und kann in mehrere Stuecke <c>jxlp</c>
	/// zerteilt sein, deren jedes mit einer vier Bytes langen Folgenummer beginnt.
	/// </remarks>
	public static byte[] ExtractCodestream(ReadOnlySpan<byte> daten)
	{
		// A bare codestream is returned as a copy of the whole input, with no box parsing.
		if (IsBareCodestream(daten))
			return daten.ToArray();
		if (!IsContainer(daten))
			throw new InvalidDataException("JPEG XL: weder nackter Codestream noch Behaelter.");

		var teile = new List<(uint Folge, byte[] Daten)>();
		var stelle = 0;

		// Each box header needs at least 8 bytes (length and type), so fewer than 8 trailing bytes
		// are ignored.
		while (stelle + 8 <= daten.Length)
		{
			ulong laenge = ReadBigEndian32(daten[stelle..]);
			ReadOnlySpan<byte> typ = daten.Slice(stelle + 4, 4);
			var kopf = 8;

			if (laenge == 1)
			{
				// 64-Bit-Laenge folgt nach dem Kopf.
				if (stelle + 16 > daten.Length) break;
				laenge = ((ulong)ReadBigEndian32(daten[(stelle + 8)..]) << 32)
					| ReadBigEndian32(daten[(stelle + 12)..]);
				kopf = 16;
			}
			else if (laenge == 0)
				laenge = (ulong)(daten.Length - stelle);

			// A box that is shorter than its header or runs past the data ends the scan without an
			// error, so any pieces gathered so far are still used. This also keeps the int casts
			// below within range.
			if (laenge < (ulong)kopf || laenge > (ulong)(daten.Length - stelle)) break;

			ReadOnlySpan<byte> nutzlast = daten.Slice(stelle + kopf, (int)laenge - kopf);

			// The first jxlc box wins at once, and any jxlp pieces read before it are dropped.
			if (typ.SequenceEqual("jxlc"u8))
				return nutzlast.ToArray();

			// A jxlp box too short for its sequence number is skipped.
			if (typ.SequenceEqual("jxlp"u8) && nutzlast.Length >= 4)
			{
				// Das oberste Bit der Folgenummer markiert das letzte Stueck.
				var folge = ReadBigEndian32(nutzlast) & 0x7FFF_FFFFu;
				teile.Add((folge, nutzlast[4..].ToArray()));
			}

			// Advances by the full box length, including its 8- or 16-byte header.
			stelle += (int)laenge;
		}

		if (teile.Count == 0)
			throw new InvalidDataException("JPEG XL: der Behaelter enthaelt keinen Codestream.");

		// Pieces are joined in sequence-number order, not file order. For example, pieces numbered
		// 1 and 0 give piece 0's bytes first. OrderBy is stable, so equal numbers keep file order.
		return [.. teile.OrderBy(s => s.Folge).SelectMany(s => s.Daten)];
	}

	private static uint ReadBigEndian32(ReadOnlySpan<byte> daten)
		=> ((uint)daten[0] << 24) | ((uint)daten[1] << 16) | ((uint)daten[2] << 8) | daten[3];
}

/// <summary>
/// Ergebnis der JPEG-XL-Dekodierung.
/// </summary>
/// <remarks>
/// <see cref="Samples"/> haelt die eigentlichen Bildwerte mit einem Datum je Abtastwert
/// und Kanal, zeilenweise von links oben, die Farbwerte vor den Zusatzkanaelen.
/// </remarks>
public sealed record JpegXlDecodedImage(
	int Width,
	int Height,
	int ColourChannels,
	int ExtraChannels,
	int BitsPerSample,
	int[] Samples,
	int AlphaChannel = -1)
{
	/// <summary>Anzahl der Kanaele insgesamt je Bildpunkt.</summary>
	public int SamplesPerPixel => ColourChannels + ExtraChannels;
}
