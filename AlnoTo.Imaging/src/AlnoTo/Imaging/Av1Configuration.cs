namespace AlnoTo.Imaging;

/// <summary>
/// Die entnommenen Eigenschaften der av1C-Box zu Profil, Stufe, Stufung, Farbunterabtastung und beigelegten configOBUs.
/// </summary>
/// <param name="Profile">Der zulässige Funktionsumfang mit 0 Hauptbetrieb, 1 Hochbetrieb, 2 Profibetrieb.</param>
/// <param name="LevelIndex">Der Index des zulässigen Bildumfangs.</param>
/// <param name="Tier">Die Stufung mit 0 Haupt, 1 Hoch.</param>
/// <param name="BitDepth">Die Farbtiefe mit 8, 10 oder 12 Bit.</param>
/// <param name="Monochrome">Ob nur die Luminanz ohne Farbe abgelegt ist.</param>
/// <param name="SubsamplingX">Gleich 1 bei horizontal halber Farbauflösung.</param>
/// <param name="SubsamplingY">Gleich 1 bei vertikal halber Farbauflösung.</param>
/// <param name="ChromaSamplePosition">Die Farbortposition bei 4:2:0 mit 0 unbekannt, 1 vertikal, 2 kolozentrisch.</param>
/// <param name="ConfigObus">Die in der Spurdarstellung beigelegten configOBUs.</param>
public sealed record Av1Configuration(int Profile, int LevelIndex, int Tier, int BitDepth, bool Monochrome, int SubsamplingX, int SubsamplingY, int ChromaSamplePosition, byte[] ConfigObus)
{
	/// <summary>
	/// Zerlegt einen vier Bytes langen Kopf sowie die uninterpretierten configOBUs einer vorgelegten av1C-Box.
	/// </summary>
	/// <param name="payload">Der Inhalt der av1C-Box ab den vier Mussbytes.</param>
	/// <returns>Die entnommenen Eigenschaften.</returns>
	/// <exception cref="System.IO.InvalidDataException">Wenn der Kopf zu kurz ist oder die Fassung weder Marke noch Version 1 aufweist.</exception>
	public static Av1Configuration Parse(ReadOnlySpan<byte> payload)
	{
		// Only the four header bytes are required; with exactly four bytes the configOBUs come out
		// as an empty array.
		if (payload.Length < 4)
		{
			throw new System.IO.InvalidDataException("AV1: die av1C-Box ist zu kurz.");
		}

		// The top bit of byte 0 is the marker and the low seven bits the version; both must be 1.
		var marke = (payload[0] >> 7) & 1;
		var version = payload[0] & 127;
		if (marke != 1 || version != 1)
		{
			throw new System.IO.InvalidDataException($"AV1: unbekannte av1C-Fassung (Marke {marke}, Version {version}).");
		}

		var profil = (payload[1] >> 5) & 7;
		var index = payload[1] & 31;
		// Byte 2 holds, from the top bit down: tier, high bit depth, twelve bit, monochrome, the
		// two subsampling flags and the two-bit chroma position.
		var stufung = (payload[2] >> 7) & 1;
		var hoch = (payload[2] >> 6) & 1;
		var zwoelf = (payload[2] >> 5) & 1;
		var monochrom = ((payload[2] >> 4) & 1) == 1;
		var unterX = (payload[2] >> 3) & 1;
		var unterY = (payload[2] >> 2) & 1;
		var position = payload[2] & 3;

		// The twelve-bit flag wins over the high flag: both set gives 12, only the high flag 10,
		// neither 8.
		var tiefe = zwoelf == 1 ? 12 : hoch == 1 ? 10 : 8;
		// Byte 3 is not read; ToArray copies, so the record keeps no reference to the caller's
		// buffer.
		var obus = payload[4..].ToArray();

		return new Av1Configuration(profil, index, stufung, tiefe, monochrom, unterX, unterY, position, obus);
	}
}
