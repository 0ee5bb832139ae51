/*
 * Implements sntrup761 key generation and encapsulation over 761-coefficient polynomials reduced
 * by x^761 − x − 1, with coefficients taken mod 3 or mod 4591. Key generation redraws a small g
 * until it inverts mod 3, draws a short f and publishes h = g/(3f) mod 4591. Encapsulation draws a
 * short r and hashes its packing with the ciphertext into the secret. Polynomials pass as int
 * arrays through TryInvert, MultiplyPolynomials and ReduceModulo, and become bytes through the
 * 2-bit ternary packer or the mixed-radix coder. Both public paths zero their secret temporaries
 * before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using StringTables;

namespace AlnoTo.Krypto;

/// <summary>
/// NTRU Prime sntrup761 — Schlüsselkapselung (Key Encapsulation Mechanism, KEM).
/// </summary>
/// <remarks>
/// Rein verwaltete Implementierung, Berechnungen in C# durchgeführt, sodass keine nativen Laufzeiten erforderlich sind.
/// </remarks>
public static partial class Sntrup761
{
	/// <summary>Öffentlicher Schlüssel (Public Key).</summary>
	public const int OeffentlicherSchluesselLaenge = 1158;

	/// <summary>Privater Schlüssel (Private Key).</summary>
	public const int PrivaterSchluesselLaenge = 1763;

	/// <summary>Chiffratzeichenfolge (Ciphertext).</summary>
	public const int ChiffratLaenge = 1039;

	/// <summary>Gemeinsames Geheimnis (Shared Secret).</summary>
	public const int GeheimnisLaenge = 32;

	internal const int Degree = 761;

	/// <summary>
	/// Prime coefficient modulus, so PowMod(a, 4589, 4591) inverts any nonzero a by Fermat's little
	/// theorem.
	/// </summary>
	internal const int ModulusQ = 4591;

	/// <summary>
	/// RandomShort sets exactly this many coefficients to ±1.
	/// </summary>
	internal const int TernaryWeight = 286;

	/// <summary>
	/// Adding 2295 moves centered values in [−2295, 2295] into [0, 4590] for encoding.
	/// </summary>
	internal const int RoundingBias = 2295;

	/// <summary>
	/// 191 = ceil(761 / 4), from four 2-bit coefficients per byte.
	/// </summary>
	internal const int PackedTernaryLength = 191;

	internal const int RoundedCiphertextLength = 1007;

	private const int HashLength = 32;

	/// <summary>
	/// Schlüsselpaar erzeugen. <c>sk</c> enthält den privaten Schlüssel und eine Kopie des öffentlichen Schlüssels.
	/// </summary>
	public static void ErzeugeSchluessel(Span<byte> pk, Span<byte> sk)
	{
		ArgumentOutOfRangeException.ThrowIfNotEqual(pk.Length, OeffentlicherSchluesselLaenge, StringTable.GetString52());
		ArgumentOutOfRangeException.ThrowIfNotEqual(sk.Length, PrivaterSchluesselLaenge, StringTable.GetString53());
		var g = new int[761];
		int[] gInverse = new int[761];
		do
		{
			// g is drawn again until TryInvert succeeds mod 3, and its inverse is stored in the
			// private key.
			RandomSmall(g);
		}
		while (!TryInvert(g, 3, gInverse));
		var f = new int[761];
		RandomShort(f);
		var fInverse = new int[761];
		TryInvert(f, 4591, fInverse);
		// 4589 = 4591 − 2, so this is 1/3 mod 4591, used below to divide h by 3.
		int inverseOfThree = PowMod(3, 4589, 4591);
		var gModQ = new int[761];
		for (int i = 0; i < 761; i++)
		{
			gModQ[i] = ModPositive(MapTwoToMinusOne(g[i]), 4591);
		}
		var h = MultiplyPolynomials(fInverse, gModQ, 4591);
		for (int j = 0; j < 761; j++)
		{
			// h = g · f⁻¹ · 3⁻¹ mod 4591; both factors are below 4591, so the int product cannot
			// overflow.
			h[j] = ReduceModulo(h[j] * inverseOfThree, 4591);
		}
		EncodePublicKey(h, pk);
		// The private key holds packed f (0–190), packed 1/g mod 3 (191–381), pk (382–1539), 191
		// random bytes (1540–1730) and the tag-4 hash of pk (1731–1762).
		PackTernary(f, sk.Slice(0, 191));
		PackTernary(gInverse, sk.Slice(191, 191));
		pk.CopyTo(sk.Slice(382, 1158));
		RandomNumberGenerator.Fill(sk.Slice(1540, 191));
		Hash(4, pk, default(ReadOnlySpan<byte>), sk.Slice(sk.Length - 32));
		Loesche(g, gInverse, f, fInverse, h, gModQ);
	}

	/// <summary>
	/// Erzeugt Chiffratzeichenfolge (Ciphertext) und gemeinsames Geheimnis (Shared Secret) aus dem
	/// öffentlichen Schlüssel.
	/// </summary>
	public static void Kapsle(ReadOnlySpan<byte> pk, Span<byte> chiffrat, Span<byte> geheimnis)
	{
		ArgumentOutOfRangeException.ThrowIfNotEqual(pk.Length, OeffentlicherSchluesselLaenge, StringTable.GetString52());
		ArgumentOutOfRangeException.ThrowIfNotEqual(chiffrat.Length, 1039, StringTable.GetString46());
		ArgumentOutOfRangeException.ThrowIfNotEqual(geheimnis.Length, 32, StringTable.GetString47());
		var r = new int[761];
		RandomShort(r);
		Span<byte> span = stackalloc byte[191];
		PackTernary(r, span);
		Span<byte> ausgabe_ = stackalloc byte[32];
		Hash(4, pk, default(ReadOnlySpan<byte>), ausgabe_);
		Verkapsle(r, span, pk, ausgabe_, chiffrat);
		// The secret hashes packed r under tag 3, then hashes that digest with the whole
		// ciphertext under tag 1.
		HashSession(1, span, chiffrat, geheimnis);
		CryptographicOperations.ZeroMemory(span);
		Loesche(r);
	}

	/// <summary>
	/// Berechnet das Inverse von <paramref name="d"/> modulo x^761 − x − 1 über Z/e;
	/// liefert false, wenn es nicht existiert.
	/// </summary>
	internal static bool TryInvert(ReadOnlySpan<int> d, int e, Span<int> i)
	{
		// f holds the modulus reversed (1 at index 0, e − 1 standing for −1 at 760 and 761) and g
		// holds d reversed, so each step cancels constant terms and divides by x.
		var f = new int[762];
		var g = new int[762];
		var v = new int[1522];
		var r = new int[1522];
		f[0] = 1;
		f[760] = e - 1;
		f[761] = e - 1;
		for (int n = 0; n < 761; n++)
		{
			g[n] = ModPositive(d[760 - n], e);
		}
		r[0] = 1;
		int delta = 1;
		var newG = new int[762];
		var newR = new int[1522];
		for (int step = 0; step < 761 * 2 - 1; step++)
		{
			int f0 = f[0];
			int g0 = g[0];
			// swap is −1 only when delta > 0 and g0 ≠ 0, otherwise 0; XOR masks then swap without
			// branching.
			int swap = ((-delta >> 31) & (-g0 >> 31));
			for (int k = 0; k <= 761; k++)
			{
				// f0·g − g0·f mod e has constant term 0, so the shift below divides it by x
				// exactly.
				newG[k] = ReduceModulo(f0 * g[k] + (e - g0) * f[k], e);
			}
			int limit = Math.Min(1521, step);
			for (int k = 0; k <= limit; k++)
			{
				newR[k] = ReduceModulo(f0 * r[k] + (e - g0) * v[k], e);
			}
			for (int k = 0; k <= 761; k++)
			{
				f[k] ^= swap & (f[k] ^ g[k]);
			}
			for (int k = limit; k >= 0; k--)
			{
				v[k] ^= swap & (v[k] ^ r[k]);
			}
			for (int k = Math.Min(1521, limit + 1); k > 0; k--)
			{
				v[k] = v[k - 1];
			}
			v[0] = 0;
			for (int k = 0; k < 761; k++)
			{
				int value = newG[k + 1];
				// g becomes newG/x, negated under swap because exchanging f and g flips the sign
				// of f0·g − g0·f.
				g[k] = value ^ (swap & (value ^ ReduceModulo(e - value, e)));
			}
			g[761] = 0;
			for (int k = 0; k <= limit; k++)
			{
				int value = newR[k];
				r[k] = value ^ (swap & (value ^ ReduceModulo(e - value, e)));
			}
			delta = (delta ^ (swap & (delta ^ -delta))) + 1;
		}
		bool result = delta == 0;
		// v is reversed, then degrees 1521 down to 761 fold with x^k = x^(k−761) + x^(k−760); the
		// top-down order lets folded terms above 760 fold again.
		var reversed = new int[1522];
		for (int k = 0; k <= 1521; k++)
		{
			reversed[k] = v[1521 - k];
		}
		for (int k = 1521; k >= 761; k--)
		{
			reversed[k - 761] = ReduceModulo(reversed[k - 761] + reversed[k], e);
			reversed[k - 761 + 1] = ReduceModulo(reversed[k - 761 + 1] + reversed[k], e);
			reversed[k] = 0;
		}
		// Each pass divides by x using x⁻¹ = x^760 − 1: coefficient 0 moves to 760 and is
		// subtracted from the new coefficient 0. The 760 passes together multiply by x^−760.
		for (int k = 0; k < 760; k++)
		{
			int first = reversed[0];
			for (int m = 0; m < 760; m++)
			{
				reversed[m] = reversed[m + 1];
			}
			reversed[760] = first;
			reversed[0] = ReduceModulo(reversed[0] + e - first, e);
		}
		// Dividing by f[0] via f[0]^(e−2) needs a prime e, as 3 and 4591 are.
		int scale = PowMod(f[0], e - 2, e);
		for (int k = 0; k < 761; k++)
		{
			i[k] = ReduceModulo(reversed[k] * scale, e);
		}
		Loesche(f, g, v, r, newG, newR, reversed);
		return result;
	}

	/// <summary>Produkt zweier Polynome modulo x^761 − x − 1 und <paramref name="f"/>.</summary>
	internal static int[] MultiplyPolynomials(ReadOnlySpan<int> d, ReadOnlySpan<int> e, int f)
	{
		// The accumulators are long because one sum of up to 761 products can reach 761·4590² ≈
		// 1.6·10^10, past int range.
		var products = new long[1521];
		for (int i = 0; i < 761; i++)
		{
			int coefficient = d[i];
			for (int j = 0; j < 761; j++)
			{
				products[i + j] += coefficient * (long)e[j];
			}
		}
		var reduced = new int[1521];
		for (int k = 0; k < reduced.Length; k++)
		{
			reduced[k] = ReduceLong(products[k], f);
		}
		// This is the same top-down fold as in TryInvert, using x^761 = x + 1.
		for (int k = 1520; k >= 761; k--)
		{
			reduced[k - 761] = ReduceModulo(reduced[k - 761] + reduced[k], f);
			reduced[k - 761 + 1] = ReduceModulo(reduced[k - 761 + 1] + reduced[k], f);
		}
		int[] result = reduced[..761];
		Loesche(reduced);
		Array.Clear(products);
		return result;
	}

	/// <summary>
	/// e is hashed under tag 3 to 32 bytes, then that digest and f are hashed under tag d into g.
	/// </summary>
	private static void HashSession(byte d, ReadOnlySpan<byte> e, ReadOnlySpan<byte> f, Span<byte> g)
	{
		Span<byte> span = stackalloc byte[32];
		Hash(3, e, default(ReadOnlySpan<byte>), span);
		Hash(d, span, f, g);
	}

	private static void RandomSmall(Span<int> e)
	{
		Span<byte> span = stackalloc byte[4 * 761];
		RandomNumberGenerator.Fill(span);
		for (int i = 0; i < 761; i++)
		{
			uint value = BitConverter.ToUInt32(span.Slice(4 * i, 4)) & 0x3FFFFFFFu;
			// A 30-bit value times 3, shifted right by 30, gives 0, 1 or 2; for example 2^29 · 3
			// >> 30 = 1.
			e[i] = (int)((ulong)((long)value * 3L) >> 30);
		}
		CryptographicOperations.ZeroMemory(span);
	}

	private static void RandomShort(Span<int> f)
	{
		Span<byte> span = stackalloc byte[4 * 761];
		RandomNumberGenerator.Fill(span);
		var values = new uint[761];
		for (int i = 0; i < 761; i++)
		{
			uint value = BitConverter.ToUInt32(span.Slice(4 * i, 4));
			// The random high bits act as sort keys. Low bits 00 or 10 in the first 286 words give
			// −1 or +1 after (v & 3) − 1, and 01 elsewhere gives 0.
			values[i] = (i >= 286) ? ((value & 0xFFFFFFFCu) | 1u) : (value & 0xFFFFFFFEu);
		}
		for (int j = 0; j < 761; j++)
		{
			for (int k = j + 1; k < 761; k++)
			{
				uint first = values[j];
				uint second = values[k];
				// mask is all ones when second < first, because the 64-bit difference wraps and
				// sets its top bit. Visiting every pair sorts with a fixed sequence of operations,
				// which shuffles the 286 nonzero entries.
				uint mask = (uint)((long)((ulong)second - (ulong)first) >> 63) & (first ^ second);
				values[j] = first ^ mask;
				values[k] = second ^ mask;
			}
		}
		for (int l = 0; l < 761; l++)
		{
			f[l] = (int)((values[l] & 3) - 1);
		}
		CryptographicOperations.ZeroMemory(span);
		Array.Clear(values);
	}

	internal static void PackTernary(ReadOnlySpan<int> e, Span<byte> i)
	{
		for (int index = 0; index < 191; index++)
		{
			int packed = 0;
			for (int part = 0; part < 4 && 4 * index + part < 761; part++)
			{
				// Each value + 1 goes into two bits, lowest first; 761 = 4·190 + 1, so byte 190
				// holds one coefficient.
				packed |= ((MapTwoToMinusOne(e[4 * index + part]) + 1) << 2 * part);
			}
			i[index] = (byte)packed;
		}
	}

	internal static void UnpackTernary(ReadOnlySpan<byte> i, Span<int> e)
	{
		for (int index = 0; index < 761; index++)
		{
			// This reads bit pair (index & 3) of byte index/4 and subtracts 1; the unused pattern
			// 11 gives 2.
			e[index] = ((i[index >> 2] >> 2 * (index & 3)) & 3) - 1;
		}
	}

	internal static void EncodePublicKey(ReadOnlySpan<int> h, Span<byte> c)
	{
		var values = new int[761];
		var radices = new int[761];
		for (int i = 0; i < 761; i++)
		{
			// Center gives [−2295, 2295], and the shift puts it into [0, 4590] for radix 4591.
			values[i] = ReduceModulo(Center(ModPositive(h[i], 4591)) + 2295, 4591);
			radices[i] = 4591;
		}
		CopyExact(PackMixedRadix(values, radices), c, 1158);
	}

	internal static void DecodePublicKey(ReadOnlySpan<byte> c, Span<int> s)
	{
		var radices = Enumerable.Repeat(4591, 761).ToArray();
		var values = UnpackMixedRadix(c, radices);
		for (int i = 0; i < 761; i++)
		{
			s[i] = ModPositive(values[i] - 2295, 4591);
		}
	}

	internal static void EncodeRounded(ReadOnlySpan<int> s, Span<byte> c)
	{
		var values = new int[761];
		var radices = new int[761];
		for (int i = 0; i < 761; i++)
		{
			// (s + 2295)·10923 >> 15 divides by 3: s = 0 gives 765 and s = 2295 gives 1530, inside
			// radix 1531.
			values[i] = (s[i] + 2295) * 10923 >>> 15;
			radices[i] = 1531;
		}
		CopyExact(PackMixedRadix(values, radices), c, 1007);
	}

	internal static void DecodeRounded(ReadOnlySpan<byte> c, Span<int> r)
	{
		var radices = Enumerable.Repeat(1531, 761).ToArray();
		var values = UnpackMixedRadix(c, radices);
		for (int i = 0; i < 761; i++)
		{
			// 765·3 − 2295 = 0, so this reverses EncodeRounded for multiples of 3.
			r[i] = values[i] * 3 - 2295;
		}
	}

	/// <summary>
	/// Neighbours merge pairwise into v0 + r0·v1 of radix r0·r1. Low bytes are emitted while the
	/// radix is at least 16384, each byte shrinking it to ceil(radix/256), and levels repeat until
	/// one value is left. For example, radix 4591² = 21077281 emits two bytes, going to 82334 and
	/// then 322.
	/// </summary>
	internal static List<byte> PackMixedRadix(int[] p, int[] i)
	{
		var list = new List<byte>();
		var values = p.Select((x) => (long)x).ToArray();
		var radices = i.Select((x) => (long)x).ToArray();
		while (radices.Length > 1)
		{
			long[] nextValues = new long[(radices.Length + 1) / 2];
			long[] nextRadices = new long[nextValues.Length];
			for (int j = 0; j + 1 < radices.Length; j += 2)
			{
				long radix = radices[j] * radices[j + 1];
				long value = values[j] + radices[j] * values[j + 1];
				while (radix >= 16384)
				{
					list.Add((byte)value);
					value >>= 8;
					radix = (radix + 255) >> 8;
				}
				nextValues[j / 2] = value;
				nextRadices[j / 2] = radix;
			}
			if ((radices.Length & 1) == 1)
			{
				nextValues[nextValues.Length - 1] = values[values.Length - 1];
				nextRadices[nextRadices.Length - 1] = radices[radices.Length - 1];
			}
			values = nextValues;
			radices = nextRadices;
		}
		if (radices.Length == 1)
		{
			long value = values[0];
			for (long radix = radices[0]; radix > 1; radix = (radix + 255) >> 8)
			{
				list.Add((byte)value);
				value >>= 8;
			}
		}
		return list;
	}

	internal static int[] UnpackMixedRadix(ReadOnlySpan<byte> quelle, int[] m)
	{
		long[] radices = m.Select((x) => (long)x).ToArray();
		var values = UnpackRecursive(quelle.ToArray(), 0, radices);
		return values.Select((x) => (int)x).ToArray();
	}

	/// <summary>
	/// The unpacker mirrors the packer: it reads each pair's bytes for this level, recurses for the
	/// upper parts, then splits low + factor·upper into combined mod r0 and combined / r0 mod r1.
	/// The mods keep the outputs in range for any input bytes.
	/// </summary>
	private static long[] UnpackRecursive(byte[] d, int e, long[] f)
	{
		if (f.Length == 0)
		{
			return Array.Empty<long>();
		}
		if (f.Length == 1)
		{
			long value = 0L;
			long factor = 1L;
			for (long radix = f[0]; radix > 1; radix = (radix + 255) >> 8)
			{
				value += d[e++] * factor;
				factor <<= 8;
			}
			return new long[1] { value % f[0] };
		}
		(long, long)[] pieces = new (long, long)[f.Length / 2];
		long[] nextRadices = new long[(f.Length + 1) / 2];
		for (int i = 0; i + 1 < f.Length; i += 2)
		{
			long radix = f[i] * f[i + 1];
			long value = 0L;
			long factor = 1L;
			while (radix >= 16384)
			{
				value += d[e++] * factor;
				factor <<= 8;
				radix = (radix + 255) >> 8;
			}
			pieces[i / 2] = (value, factor);
			nextRadices[i / 2] = radix;
		}
		if ((f.Length & 1) == 1)
		{
			nextRadices[nextRadices.Length - 1] = f[f.Length - 1];
		}
		long[] upper = UnpackRecursive(d, e, nextRadices);
		long[] result = new long[f.Length];
		for (int j = 0; j + 1 < f.Length; j += 2)
		{
			(long low, long factor) = pieces[j / 2];
			long combined = low + factor * upper[j / 2];
			result[j] = combined % f[j];
			result[j + 1] = combined / f[j] % f[j + 1];
		}
		if ((f.Length & 1) == 1)
		{
			result[result.Length - 1] = upper[upper.Length - 1];
		}
		return result;
	}

	private static void CopyExact(List<byte> bytes, Span<byte> ergebnis, int L)
	{
		// The byte count depends only on the radices, and a mismatch throws instead of writing a
		// short key.
		if (bytes.Count != L)
		{
			throw new InvalidOperationException($"{StringTable.GetString54()}{bytes.Count}{StringTable.GetString55()}{L}{StringTable.GetString25()}");
		}
		for (int i = 0; i < L; i++)
		{
			ergebnis[i] = bytes[i];
		}
	}

	private static int WeightMask(ReadOnlySpan<int> e)
	{
		int count = 0;
		for (int i = 0; i < 761; i++)
		{
			count += e[i] & 1;
		}
		// The result is 0 when exactly 286 (0x11E) coefficients are odd, i.e. ±1, and −1
		// otherwise.
		return -(count ^ 0x11E) >> 31;
	}

	private static int Center(int i)
	{
		int difference = i - 2295 - 1;
		// Only values above 2295 lose 4591, so 4590 becomes −1.
		return i - (4591 & ~(difference >> 31));
	}

	private static int MapTwoToMinusOne(int i)
	{
		if (i != 2)
		{
			return i;
		}
		return -1;
	}

	private static int CenterMod3(int i)
	{
		int residue = ReduceModulo(i + 6000, 3);
		// 6000 is a multiple of 3, so inputs from −6000 up keep their residue; residue 2 becomes
		// −1.
		return residue - (3 & -((residue >> 1) & 1));
	}

	private static int ModPositive(int c, int Q)
	{
		return ReduceModulo(c + Q, Q);
	}

	private static int[] ReduceCoefficients(ReadOnlySpan<int> d, int m)
	{
		var result = new int[761];
		for (int i = 0; i < 761; i++)
		{
			result[i] = ModPositive(d[i], m);
		}
		return result;
	}

	internal static int ReduceModulo(int r, int m)
	{
		ulong factor = ((m == 3) ? 1431655765u : 935518u);
		// A multiply-high estimates the quotient, one extra m is removed, and two masked add-backs
		// land the result in [0, m). For m = 3 and r = 7 the estimate is 2, giving −2, −2, then 1.
		// Any m other than 3 uses the second factor.
		int first = r - (int)((ulong)(uint)r * factor >> 32) * m - m;
		int second = first + ((first >> 31) & m) - m;
		return second + ((second >> 31) & m);
	}

	private static int ReduceLong(long x, int m)
	{
		int high = (int)(x >> 24);
		int low = (int)(x & 0xFFFFFF);
		int shift = ReduceModulo(16777216, m);
		// x = high·2^24 + low is recombined as (high mod m)·(2^24 mod m) + (low mod m), each term
		// under m².
		return ReduceModulo(ReduceModulo(high, m) * shift + ReduceModulo(low, m), m);
	}

	internal static int PowMod(int x, int y, int m)
	{
		int result = 1;
		int b = ReduceModulo(x, m);
		// All 32 bits run with a masked select, so the work is the same for every y; y = 5 gives
		// x, x², then x⁵ over the last three bits.
		for (int bit = 31; bit >= 0; bit--)
		{
			result = ReduceModulo(result * result, m);
			int product = ReduceModulo(result * b, m);
			int mask = -((y >> bit) & 1);
			result = (product & mask) | (result & ~mask);
		}
		return result;
	}

	private static void Loesche(params int[][] felder)
	{
		foreach (int[] feld in felder)
		{
			Array.Clear(feld);
		}
	}
}
