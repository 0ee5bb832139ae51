using System;

namespace Wellavik.PDFTools.Archives.Cab;

/// <summary>32-Bit-Pruefsumme der CAB-Datenbloecke: der Strom wird in
/// Vier-Byte-Woerter (Little Endian) zerlegt und per XOR verknuepft; ein Rest
/// von 1 bis 3 Bytes wird in umgekehrter Reihenfolge angehaengt.
/// </summary>
internal static class CabChecksum
{
	/// <summary>XOR-Pruefsumme ueber @|daten|, auf @|start| aufbauend.
	/// </summary>
	public static uint Rechne(ReadOnlySpan<byte> daten, uint start)
	{
		var summe = start;
		var i = 0;
		// Full four-byte words are read little-endian.
		for (; i + 4 <= daten.Length; i += 4)
			summe ^= (uint)(daten[i] | daten[i + 1] << 8 | daten[i + 2] << 16
				| daten[i + 3] << 24);
		uint rest = 0;
		// Leftover bytes are taken in reverse order. Remainder bytes 0x01 0x02 give 0x0102.
		switch (daten.Length - i)
		{
			case 3: rest |= (uint)daten[i] << 16; rest |= (uint)daten[i + 1] << 8;
				rest |= daten[i + 2]; break;
			case 2: rest |= (uint)daten[i] << 8; rest |= daten[i + 1]; break;
			case 1: rest |= daten[i]; break;
		}
		return summe ^ rest;
	}

	/// <summary>Pruefsumme eines CFDATA-Blocks: erst ueber die Nutzdaten, dann
	/// weiter ueber <c>cbData</c> und <c>cbUncomp</c> (je 16 Bit, Little Endian).
	/// </summary>
	public static uint FuerBlock(
		ReadOnlySpan<byte> nutzdaten, ushort cbData, ushort cbUncomp)
	{
		// The payload is summed first, then the two lengths continue from that sum, and this order
		// must be kept.
		var summe = Rechne(nutzdaten, 0);
		Span<byte> kopf = stackalloc byte[4];
		kopf[0] = (byte)cbData;
		kopf[1] = (byte)(cbData >> 8);
		kopf[2] = (byte)cbUncomp;
		kopf[3] = (byte)(cbUncomp >> 8);
		return Rechne(kopf, summe);
	}
}
