/*
 * Computes and checks Poly1305 one-time authenticators with five 26-bit limbs. Berechne clamps the
 * first 16 key bytes into r, feeds each full 16-byte block and at most one padded tail through a
 * fresh Poly1305State, then adds the last 16 key bytes mod 2¹²⁸. The state is a struct local to
 * each call, so the accumulator starts at zero every time. Pruefe recomputes the tag and compares
 * it in fixed time.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AlnoTo.Krypto;

#pragma warning disable RS0030 // Use UTF-8 APIs

/// <summary>
/// Rein verwaltete Portierung der poly1305-donna-Arithmetik (26-Bit-Felder).
/// Die Laufzeit hängt nicht von geheimen Daten ab (Multiplikation fester Länge).
/// </summary>
public static class Poly1305
{
	public const int SchluesselLaenge = 32;
	public const int TagLaenge = 16;
	private const uint Maske26 = 0x3FFFFFF;

	public static void Berechne(ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> nachricht, Span<byte> tag)
	{
		if (schluessel.Length != SchluesselLaenge || tag.Length != TagLaenge)
			throw new ArgumentException(StringTables.StringTable.GetString50());
		var zustand = new Poly1305State(schluessel);
		// Rounds down to a multiple of 16; for example, 37 bytes give 32 block bytes and a 5-byte
		// tail.
		var blockgrenze = nachricht.Length & ~15;
		zustand.AbsorbBlocks(nachricht[..blockgrenze]);
		if (blockgrenze < nachricht.Length)
			zustand.AbsorbFinalPartial(nachricht[blockgrenze..]);
		zustand.Finish(schluessel, tag);
	}

	public static bool Pruefe(ReadOnlySpan<byte> schluessel, ReadOnlySpan<byte> nachricht, ReadOnlySpan<byte> tag)
	{
		// A wrong tag length returns false, while a wrong key length still throws through
		// Berechne.
		if (tag.Length != TagLaenge)
			return false;
		Span<byte> erwarteterTag = stackalloc byte[TagLaenge];
		Berechne(schluessel, nachricht, erwarteterTag);
		return CryptographicOperations.FixedTimeEquals(erwarteterTag, tag);
	}

	/// <summary>
	/// Splits 16 little-endian bytes into five 26-bit limbs. Limb 4 gets the top 24 bits, so
	/// zu2hoehe = 1 &lt;&lt; 24 sets bit 128.
	/// </summary>
	private static void Lies5(ReadOnlySpan<byte> a, uint zu2hoehe, out uint a0, out uint a1, out uint a2, out uint a3, out uint a4)
	{
		var t0 = BinaryPrimitives.ReadUInt32LittleEndian(a);
		var t1 = BinaryPrimitives.ReadUInt32LittleEndian(a[4..]);
		var t2 = BinaryPrimitives.ReadUInt32LittleEndian(a[8..]);
		var t3 = BinaryPrimitives.ReadUInt32LittleEndian(a[12..]);
		a0 = t0 & 0x3FFFFFF;
		a1 = ((t0 >> 26) | (t1 << 6)) & 0x3FFFFFF;
		a2 = ((t1 >> 20) | (t2 << 12)) & 0x3FFFFFF;
		a3 = ((t2 >> 14) | (t3 << 18)) & 0x3FFFFFF;
		a4 = (t3 >> 8) | zu2hoehe;
	}

	/// <summary>Intermediärer Zustand gemäß poly1305-donna-32bit; h0..h4 und r0..r4 als 26-Bit-Glieder in 64-Bit-Feldern.</summary>
	internal struct Poly1305State
	{
		private readonly ulong r0, r1, r2, r3, r4;
		private readonly ulong s1, s2, s3, s4;
		private ulong h0, h1, h2, h3, h4;

		public Poly1305State(ReadOnlySpan<byte> schluessel)
		{
			Span<byte> roh = stackalloc byte[TagLaenge];
			schluessel[..TagLaenge].CopyTo(roh);
			// Clamps r: clears the top four bits of bytes 3, 7, 11 and 15 and the low two bits of
			// bytes 4, 8 and 12.
			roh[3] &= 15;
			roh[7] &= 15;
			roh[11] &= 15;
			roh[15] &= 15;
			roh[4] &= 252;
			roh[8] &= 252;
			roh[12] &= 252;
			Lies5(roh, 0, out var a0, out var a1, out var a2, out var a3, out var a4);
			roh.Clear();
			r0 = a0;
			r1 = a1;
			r2 = a2;
			r3 = a3;
			r4 = a4;
			// Since 2¹³⁰ ≡ 5 mod p, partial products that reach past limb 4 wrap back multiplied
			// by 5.
			s1 = r1 * 5;
			s2 = r2 * 5;
			s3 = r3 * 5;
			s4 = r4 * 5;
		}

		public void AbsorbBlocks(ReadOnlySpan<byte> nachricht)
		{
			while (nachricht.Length >= TagLaenge)
			{
				Lies5(nachricht, 1 << 24, out var a0, out var a1, out var a2, out var a3, out var a4);
				Verschmelze(a0, a1, a2, a3, a4);
				nachricht = nachricht[TagLaenge..];
			}
			// A remainder shorter than a block is zero-padded and still gets bit 128.
			if (!nachricht.IsEmpty)
			{
				Span<byte> block = stackalloc byte[TagLaenge];
				block.Clear();
				nachricht.CopyTo(block);
				Lies5(block, 1 << 24, out var a0, out var a1, out var a2, out var a3, out var a4);
				block.Clear();
				Verschmelze(a0, a1, a2, a3, a4);
			}
		}

		public void AbsorbFinalPartial(ReadOnlySpan<byte> restblock)
		{
			Span<byte> block = stackalloc byte[TagLaenge];
			block.Clear();
			restblock.CopyTo(block);
			// Marks the end of the tail with 0x01 instead of bit 128; 5 bytes put the 1 at index
			// 5. Requires fewer than 16 bytes.
			block[restblock.Length] = 1;
			Lies5(block, 0, out var a0, out var a1, out var a2, out var a3, out var a4);
			block.Clear();
			Verschmelze(a0, a1, a2, a3, a4);
		}

		public void Finish(ReadOnlySpan<byte> schluessel, Span<byte> ziel)
		{
			// Vollständige Reduktion modulo 2¹³⁰ − 5 (poly1305_finish).
			h1 += h0 >> 26; h0 &= 0x3FFFFFF;
			h2 += h1 >> 26; h1 &= 0x3FFFFFF;
			h3 += h2 >> 26; h2 &= 0x3FFFFFF;
			h4 += h3 >> 26; h3 &= 0x3FFFFFF;
			h0 += (h4 >> 26) * 5; h4 &= 0x3FFFFFF;
			h1 += h0 >> 26; h0 &= 0x3FFFFFF;

			// g = h + 5 − 2¹³⁰, which is h − p. A borrow makes g4 wrap and sets its top bit.
			var g0 = h0 + 5;
			var g1 = h1 + (g0 >> 26);
			g0 &= 0x3FFFFFF;
			var g2 = h2 + (g1 >> 26);
			g1 &= 0x3FFFFFF;
			var g3 = h3 + (g2 >> 26);
			g2 &= 0x3FFFFFF;
			var g4 = h4 + (g3 >> 26) - (1UL << 26);
			g3 &= 0x3FFFFFF;

			// g genau dann gewählt, wenn h ≥ p; der Vergleich ist geheimnisunabhängig.
			var maske = (g4 >> 63) - 1;
			// After a borrow, g4 >> 63 is 1 and the mask is 0, so h is kept. Otherwise the mask is
			// all ones and g replaces h.
			h0 = (h0 & ~maske) | (g0 & maske);
			h1 = (h1 & ~maske) | (g1 & maske);
			h2 = (h2 & ~maske) | (g2 & maske);
			h3 = (h3 & ~maske) | (g3 & maske);
			h4 = (h4 & ~maske) | (g4 & maske);

			// Packs the limbs into four 32-bit words; bits above 128 are dropped.
			var vh0 = (uint)(h0 | (h1 << 26));
			var vh1 = (uint)((h1 >> 6) | (h2 << 20));
			var vh2 = (uint)((h2 >> 12) | (h3 << 14));
			var vh3 = (uint)((h3 >> 18) | (h4 << 8));
			h0 = h1 = h2 = h3 = h4 = 0;

			// Adds s (key bytes 16..31) word by word, with the carry kept in f. The last carry is
			// discarded, giving the sum mod 2¹²⁸.
			var f = (ulong)vh0 + BinaryPrimitives.ReadUInt32LittleEndian(schluessel[TagLaenge..]);
			BinaryPrimitives.WriteUInt32LittleEndian(ziel, (uint)f);
			f = (f >> 32) + vh1 + BinaryPrimitives.ReadUInt32LittleEndian(schluessel[20..]);
			BinaryPrimitives.WriteUInt32LittleEndian(ziel[4..], (uint)f);
			f = (f >> 32) + vh2 + BinaryPrimitives.ReadUInt32LittleEndian(schluessel[24..]);
			BinaryPrimitives.WriteUInt32LittleEndian(ziel[8..], (uint)f);
			f = (f >> 32) + vh3 + BinaryPrimitives.ReadUInt32LittleEndian(schluessel[28..]);
			BinaryPrimitives.WriteUInt32LittleEndian(ziel[12..], (uint)f);
		}

		private void Verschmelze(uint b0, uint b1, uint b2, uint b3, uint b4)
		{
			// Adds the block to h, then multiplies h by r, reducing mod 2¹³⁰ − 5.
			h0 += b0; h1 += b1; h2 += b2; h3 += b3; h4 += b4;
			// h *= r mod 2¹³⁰ − 5 in 26-Bit-Feldern mit Verzögerung der Übertragung.
			var d0 = h0 * r0 + h1 * s4 + h2 * s3 + h3 * s2 + h4 * s1;
			var d1 = h0 * r1 + h1 * r0 + h2 * s4 + h3 * s3 + h4 * s2;
			var d2 = h0 * r2 + h1 * r1 + h2 * r0 + h3 * s4 + h4 * s3;
			var d3 = h0 * r3 + h1 * r2 + h2 * r1 + h3 * r0 + h4 * s4;
			var d4 = h0 * r4 + h1 * r3 + h2 * r2 + h3 * r1 + h4 * r0;
			// Propagates carries across the limbs. The carry out of limb 4 returns to limb 0
			// multiplied by 5.
			d1 += d0 >> 26; h0 = d0 & 0x3FFFFFF;
			d2 += d1 >> 26; h1 = d1 & 0x3FFFFFF;
			d3 += d2 >> 26; h2 = d2 & 0x3FFFFFF;
			d4 += d3 >> 26; h3 = d3 & 0x3FFFFFF;
			h0 += (d4 >> 26) * 5; h4 = d4 & 0x3FFFFFF;
			h1 += h0 >> 26; h0 &= 0x3FFFFFF;
		}
	}
}
