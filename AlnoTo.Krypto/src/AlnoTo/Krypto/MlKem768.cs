/*
 * Implements ML-KEM-768 key generation, encapsulation and decapsulation over polynomials of 256
 * coefficients mod 3329. Polynomials are stored in flat int arrays of k·256 entries and sliced by
 * Polynom. Seeds are derived with SHA3-512 and SHA3-256 from Keccak; matrix and noise polynomials
 * are sampled, and products are taken in the NTT domain. Decapsulation decrypts, re-encrypts and
 * then picks the derived secret or the rejection value by a byte mask. Coefficients are kept
 * nonnegative and reduced with BarrettReduce, and temporary secrets are zeroed before returning.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AlnoTo.Krypto;

#pragma warning disable RS0030 // Use UTF-8 APIs

/// <summary>
/// ML-KEM-768 nach FIPS 203: Schlüsselkapselung auf dem Gitterproblem
/// Module-LWE mit den Parametern k=3, n=256, q=3329, η₁=2, η₂=2, d_u=10, d_v=4.
/// </summary>
public static partial class MlKem768
{
	/// <summary>
	/// With 384 bytes per 12-bit polynomial: ek = 3·384 + 32 = 1184 bytes, dk = 1152 + 1184 + 64 =
	/// 2400 bytes, ciphertext = 3·320 + 128 = 1088 bytes.
	/// </summary>
	public const int OeffentlicherSchluesselLaenge = EncodePolynomLaenge * k + 32;
	public const int PrivaterSchluesselLaenge = EncodePolynomLaenge * k + OeffentlicherSchluesselLaenge + 64;
	public const int ChiffratLaenge = 32 * du * k + 32 * dv;
	public const int GeheimnisLaenge = 32;

	private const int k = 3;
	private const int n = 256;
	private const int Q = 3329;
	private const int du = 10;
	private const int dv = 4;
	private const int EncodePolynomLaenge = 32 * 12;
	// Barrett-Konstante: ⌊2³⁶/Q⌋ + 1.
	private const ulong Barrett = 20642679UL;

	/// <summary>
	/// Erzeugt ein Schlüsselpaar aus 64 Bytes hochwertiger Zufallsdaten; löscht sensible Zwischenergebnisse.
	/// </summary>
	public static void ErzeugeSchluessel(Span<byte> ek, Span<byte> dk)
	{
		Span<byte> saat = stackalloc byte[2 * GeheimnisLaenge];
		RandomNumberGenerator.Fill(saat);
		// The first 32 random bytes serve as d and the last 32 as z.
		ErzeugeSchluessel(saat[..GeheimnisLaenge], saat[GeheimnisLaenge..], ek, dk);
		CryptographicOperations.ZeroMemory(saat);
	}

	/// <summary>ML-KEM.KeyGen_internal (FIPS 203, Algorithmus 16).</summary>
	public static void ErzeugeSchluessel(ReadOnlySpan<byte> d, ReadOnlySpan<byte> z, Span<byte> ek, Span<byte> dk)
	{
		ArgumentOutOfRangeException.ThrowIfNotEqual(d.Length, GeheimnisLaenge, StringTables.StringTable.GetString42());
		ArgumentOutOfRangeException.ThrowIfNotEqual(z.Length, GeheimnisLaenge, StringTables.StringTable.GetString43());
		ArgumentOutOfRangeException.ThrowIfNotEqual(ek.Length, OeffentlicherSchluesselLaenge, StringTables.StringTable.GetString44());
		ArgumentOutOfRangeException.ThrowIfNotEqual(dk.Length, PrivaterSchluesselLaenge, StringTables.StringTable.GetString45());
		Span<byte> erweitert = stackalloc byte[2 * 32];
		// The seed is d followed by the byte k = 3. Its 64-byte SHA3-512 digest splits into rho
		// (first half) and sigma (second half).
		Span<byte> saat = stackalloc byte[GeheimnisLaenge + 1];
		d.CopyTo(saat);
		saat[GeheimnisLaenge] = k;
		Keccak.Sha3x512(saat, erweitert);
		GenerateKeyPairCore(erweitert[..32], erweitert[32..], z, ek, dk);
		CryptographicOperations.ZeroMemory(erweitert);
		CryptographicOperations.ZeroMemory(saat);
	}

	/// <summary>Kapselt ein neues Geheimnis gegen den öffentlichen Schlüssel (32 Bytes Zufall).</summary>
	public static bool TryKapsle(ReadOnlySpan<byte> ek, Span<byte> chiffrat, Span<byte> geheimnis)
	{
		Span<byte> bausteine = stackalloc byte[GeheimnisLaenge];
		RandomNumberGenerator.Fill(bausteine);
		var gelungen = EncapsulateCore(ek, bausteine, chiffrat, geheimnis);
		CryptographicOperations.ZeroMemory(bausteine);
		return gelungen;
	}

	/// <summary>ML-KEM.Encaps_internal (FIPS 203, Algorithmus 17); false bei unzulässigem öffentlichen Schlüssel.</summary>
	internal static bool EncapsulateCore(ReadOnlySpan<byte> ek, ReadOnlySpan<byte> bausteine, Span<byte> chiffrat, Span<byte> geheimnis)
	{
		ArgumentOutOfRangeException.ThrowIfNotEqual(chiffrat.Length, ChiffratLaenge, StringTables.StringTable.GetString46());
		ArgumentOutOfRangeException.ThrowIfNotEqual(geheimnis.Length, GeheimnisLaenge, StringTables.StringTable.GetString47());
		// A key of the wrong length, or with any 12-bit coefficient ≥ Q, returns false instead of
		// throwing. Only the output spans throw.
		if (ek.Length != OeffentlicherSchluesselLaenge || !ByteDecode12Pruefung(ek))
			return false;
		// schwarm holds m followed by SHA3-256(ek). Its SHA3-512 digest gives the shared secret in
		// the first 32 bytes and the encryption seed in the last 32.
		Span<byte> schwarm = stackalloc byte[GeheimnisLaenge + 32];
		Span<byte> quer = stackalloc byte[64];
		bausteine.CopyTo(schwarm);
		Keccak.Sha3x256(ek, schwarm[GeheimnisLaenge..]);
		Keccak.Sha3x512(schwarm, quer);
		// The random m is the message, and the derived 32 bytes are the noise seed.
		Verschluessele(ek, bausteine, quer[GeheimnisLaenge..], chiffrat);
		quer[..GeheimnisLaenge].CopyTo(geheimnis);
		CryptographicOperations.ZeroMemory(schwarm);
		CryptographicOperations.ZeroMemory(quer);
		return true;
	}

	/// <summary>ML-KEM.Decaps_internal (FIPS 203, Algorithmus 18) inklusive Prüfung des Chiffrats ohne Geheimnisabhängigkeit.</summary>
	public static void Entkapsle(ReadOnlySpan<byte> dk, ReadOnlySpan<byte> chiffrat, Span<byte> geheimnis)
	{
		if (dk.Length != PrivaterSchluesselLaenge || chiffrat.Length != ChiffratLaenge || geheimnis.Length != GeheimnisLaenge)
			throw new ArgumentException(StringTables.StringTable.GetString48());
		// dk layout: encoded s (1152 bytes), then ek (1184), then SHA3-256(ek) (32), then z (32).
		var geheimerSchluessel = dk[..(k * EncodePolynomLaenge)];
		var ek = dk.Slice(k * EncodePolynomLaenge, OeffentlicherSchluesselLaenge);
		var prueffolge = dk.Slice(k * EncodePolynomLaenge + OeffentlicherSchluesselLaenge, GeheimnisLaenge);
		var zufall = dk[^GeheimnisLaenge..];
		Span<byte> quersumme = stackalloc byte[GeheimnisLaenge];
		Keccak.Sha3x256(ek, quersumme);
		// A dk whose stored hash does not match its embedded ek throws before any decryption.
		if (!CryptographicOperations.FixedTimeEquals(quersumme, prueffolge))
			throw new ArgumentException(StringTables.StringTable.GetString49());
		Span<byte> schwarm = stackalloc byte[GeheimnisLaenge + 32];
		Span<byte> quer = stackalloc byte[64];
		Span<byte> ersatz = stackalloc byte[GeheimnisLaenge];
		var verglichen = new byte[ChiffratLaenge];
		// The decrypted m' and the stored hash feed SHA3-512 as in encapsulation, giving K' and
		// the seed r'.
		Entschluessele(geheimerSchluessel, chiffrat, schwarm[..GeheimnisLaenge]);
		prueffolge.CopyTo(schwarm[GeheimnisLaenge..]);
		Keccak.Sha3x512(schwarm, quer);
		// J berechnet SHAKE256(z ‖ Chiffrat) inkrementell, ohne den Puffer aus Hash-Bausteinen zu bilden.
		var b = Keccak.Shake256();
		b.Fuege(zufall);
		b.Fuege(chiffrat);
		b.Lies(ersatz);
		b.Leere();
		// Re-encrypts m' with r'. An identical ciphertext means m' is accepted.
		Verschluessele(ek, schwarm[..GeheimnisLaenge], quer[GeheimnisLaenge..], verglichen);
		// Konstantzeitübernahme: gleich 0xFF, sonst 0.
		var maske = (byte)(CryptographicOperations.FixedTimeEquals(verglichen, chiffrat) ? 0xFF : 0);
		// Mask 0xFF selects K' from quer, and 0 selects ersatz. Both values are computed in every
		// case, so the work done does not depend on the comparison.
		for (var i = 0; i < GeheimnisLaenge; i++)
			geheimnis[i] = (byte)((quer[i] & maske) | (ersatz[i] & ~maske));
		CryptographicOperations.ZeroMemory(schwarm);
		CryptographicOperations.ZeroMemory(quer);
		CryptographicOperations.ZeroMemory(ersatz);
		CryptographicOperations.ZeroMemory(verglichen);
	}

	/// <summary>K-PKE.KeyGen samt Aufbau des Entkapselungsschlüssels (FIPS 203, Algorithmen 13 und 16).</summary>
	internal static void GenerateKeyPairCore(ReadOnlySpan<byte> rho, ReadOnlySpan<byte> sigma, ReadOnlySpan<byte> z, Span<byte> ek, Span<byte> dk)
	{
		var s = new int[k * n];
		var t = new int[k * n];
		var matrixZeile = new int[k * n];
		var rauschen = new int[n];
		// Nonces 0..2 sample s and nonces 3..5 sample the error e. e is kept in t so that Â·ŝ can
		// later be added to it.
		var nsigma = 0;
		for (var i = 0; i < k; i++)
			RauschnehmeBinomial2(sigma, (byte)nsigma++, Polynom(s, i));
		for (var i = 0; i < k; i++)
			RauschnehmeBinomial2(sigma, (byte)nsigma++, Polynom(t, i));
		for (var i = 0; i < k; i++)
		{
			NttTransformation(Polynom(s, i));
			NttTransformation(Polynom(t, i));
		}
		for (var i = 0; i < k; i++)
		{
			var akkumulator = Polynom(matrixZeile, i);
			for (var j = 0; j < k; j++)
			{
				// The matrix entry is sampled with byte order (j, i). Verschluessele passes (i,
				// j), so encryption multiplies by the transpose.
				SampleNtt(rho, (byte)j, (byte)i, rauschen);
				// Negacyklisch adds into akkumulator, which starts at zero because matrixZeile is
				// freshly allocated.
				Negacyklisch(rauschen, Polynom(s, j), akkumulator);
			}
			for (var c = 0; c < n; c++)
				akkumulator[c] = BarrettReduce(akkumulator[c] + t[i * n + c]);
		}
		for (var i = 0; i < k; i++)
		{
			BitsInBytes(Polynom(matrixZeile, i), 12, ek.Slice(i * EncodePolynomLaenge, EncodePolynomLaenge));
			BitsInBytes(Polynom(s, i), 12, dk.Slice(i * EncodePolynomLaenge, EncodePolynomLaenge));
		}
		rho.CopyTo(ek[(k * EncodePolynomLaenge)..]);
		// Appends ek, its SHA3-256 hash and z after the encoded s, matching the layout Entkapsle
		// reads.
		var prueffolge = dk[(k * EncodePolynomLaenge)..];
		ek.CopyTo(prueffolge);
		Keccak.Sha3x256(ek, prueffolge.Slice(OeffentlicherSchluesselLaenge, GeheimnisLaenge));
		z.CopyTo(prueffolge[(OeffentlicherSchluesselLaenge + GeheimnisLaenge)..]);
		CryptographicOperations_ZeroMemory(s);
		CryptographicOperations_ZeroMemory(t);
	}

	/// <summary>K-PKE.Encrypt (FIPS 203, Algorithmus 14).</summary>
	private static void Verschluessele(ReadOnlySpan<byte> ek, ReadOnlySpan<byte> nachricht, ReadOnlySpan<byte> bausteine, Span<byte> chiffrat)
	{
		var rho = ek[(k * EncodePolynomLaenge)..];
		var t = new int[k * n];
		var r = new int[k * n];
		var aT = new int[k * n];
		var akkumulator = new int[n];
		var rauschen = new int[n];
		// Nonces 0..2 feed r, 3..5 the per-row errors e₁, and 6 the error e₂.
		byte nr = 0;
		for (var i = 0; i < k; i++)
			ByteInBits(ek.Slice(i * EncodePolynomLaenge, EncodePolynomLaenge), 12, Polynom(t, i));
		for (var i = 0; i < k; i++)
			RauschnehmeBinomial2(bausteine, nr++, Polynom(r, i));
		for (var i = 0; i < k; i++)
			NttTransformation(Polynom(r, i));
		for (var i = 0; i < k; i++)
		{
			var akk = Polynom(aT, i);
			for (var j = 0; j < k; j++)
			{
				SampleNtt(rho, (byte)i, (byte)j, rauschen);
				Negacyklisch(rauschen, Polynom(r, j), akk);
			}
			NttAufheben(akk);
			RauschnehmeBinomial2(bausteine, nr++, rauschen);
			Addiere(rauschen, akk);
		}
		// Accumulates t̂ᵀ·r̂ over all k polynomials before a single inverse NTT.
		for (var i = 0; i < k; i++)
			Negacyklisch(Polynom(t, i), Polynom(r, i), akkumulator);
		NttAufheben(akkumulator);
		RauschnehmeBinomial2(bausteine, nr, rauschen);
		Addiere(rauschen, akkumulator);
		// Message bit c is bit c%8 of byte c/8. It is scaled by 1665 so that a 1 bit sits near
		// Q/2.
		for (var c = 0; c < n; c++)
			akkumulator[c] = BarrettReduce(akkumulator[c] + ((nachricht[c >> 3] >> (c & 7) & 1) * 1665));
		for (var i = 0; i < k; i++)
		{
			var akk = Polynom(aT, i);
			// Compress and encode: u uses du = 10 bits (320 bytes per polynomial), and v uses dv =
			// 4 bits (128 bytes).
			Komprimiere(akk, du);
			BitsInBytes(akk, du, chiffrat.Slice(i * 32 * du, 32 * du));
		}
		Komprimiere(akkumulator, dv);
		BitsInBytes(akkumulator, dv, chiffrat[(k * 32 * du)..]);
		CryptographicOperations_ZeroMemory(r);
		CryptographicOperations_ZeroMemory(aT);
		CryptographicOperations_ZeroMemory(akkumulator);
		CryptographicOperations_ZeroMemory(rauschen);
	}

	/// <summary>K-PKE.Decrypt (FIPS 203, Algorithmus 15).</summary>
	private static void Entschluessele(ReadOnlySpan<byte> geheimerSchluessel, ReadOnlySpan<byte> chiffrat, Span<byte> nachricht)
	{
		var s = new int[k * n];
		var u = new int[k * n];
		var akkumulator = new int[n];
		var v = new int[n];
		for (var i = 0; i < k; i++)
		{
			ByteInBits(geheimerSchluessel.Slice(i * EncodePolynomLaenge, EncodePolynomLaenge), 12, Polynom(s, i));
			var ui = Polynom(u, i);
			ByteInBits(chiffrat.Slice(i * 32 * du, 32 * du), du, ui);
			Dekomprimiere(ui, du);
			NttTransformation(ui);
			// Accumulates sᵀ·û in the NTT domain. s is decoded with reduction mod Q.
			Negacyklisch(Polynom(s, i), ui, akkumulator);
		}
		NttAufheben(akkumulator);
		ByteInBits(chiffrat[(k * 32 * du)..], dv, v);
		Dekomprimiere(v, dv);
		nachricht.Clear();
		for (var c = 0; c < n; c++)
		{
			// Forms w = v − sᵀu (+Q keeps it nonnegative) and compresses it to one bit, ⌊(2w +
			// 1664)/Q⌋ mod 2. Examples: w = 1665 gives 4994/3329 ≈ 1.5, so bit 1; w = 3000 gives
			// 7664/3329 ≈ 2.3, so bit 0; w = 0 gives bit 0.
			var bit = (int)((((BarrettReduce(v[c] - akkumulator[c] + Q) << 1) + (long)(Q >> 1)) * (long)Barrett) >> 36) & 1;
			nachricht[c >> 3] |= (byte)(bit << (c & 7));
		}
		CryptographicOperations_ZeroMemory(s);
		CryptographicOperations_ZeroMemory(u);
		CryptographicOperations_ZeroMemory(akkumulator);
		CryptographicOperations_ZeroMemory(v);
	}

	private static void Addiere(ReadOnlySpan<int> a, Span<int> b)
	{
		for (var i = 0; i < n; i++)
			b[i] = BarrettReduce(b[i] + a[i]);
	}

	private static void Komprimiere(Span<int> polynom, int d)
	{
		// Computes ⌊(x·2^d + 1664)/Q⌋ by multiplying with Barrett and shifting by 36 bits, then
		// masks to d bits. Example: d = 4, x = 1000 gives 17664/3329 ≈ 5.31, so 5.
		var mask = (1 << d) - 1;
		for (var i = 0; i < n; i++)
			polynom[i] = (int)((((polynom[i] << d) + (long)(Q >> 1)) * (long)Barrett) >> 36) & mask;
	}

	private static void Dekomprimiere(Span<int> polynom, int d)
	{
		// Rounds x·Q/2^d to the nearest integer. Example: d = 4, x = 5 gives (16645 + 8) >> 4 =
		// 1040.
		for (var i = 0; i < n; i++)
			polynom[i] = (polynom[i] * Q + (1 << (d - 1))) >> d;
	}

	/// <summary>ByteEncode_d (FIPS 203, Algorithmus 5): d-Bit-Gruppen LSB-zuerst.</summary>
	private static void BitsInBytes(ReadOnlySpan<int> polynom, int d, Span<byte> ziel)
	{
		// New bits go above leftover bits and are flushed a byte at a time. With d ≤ 12 at most 19
		// bits are pending, and 256·d bits fill exactly 32·d bytes. Coefficients must be below
		// 2^d.
		ulong akkumulator = 0;
		var auslastung = 0;
		var byteStelle = 0;
		for (var i = 0; i < n; i++)
		{
			akkumulator |= (ulong)(uint)polynom[i] << auslastung;
			auslastung += d;
			while (auslastung >= 8)
			{
				ziel[byteStelle++] = (byte)akkumulator;
				akkumulator >>= 8;
				auslastung -= 8;
			}
		}
	}

	/// <summary>ByteDecode_d (FIPS 203, Algorithmus 6); bei d = 12 Reduktion modulo Q.</summary>
	private static void ByteInBits(ReadOnlySpan<byte> bytes, int d, Span<int> ziel)
	{
		ulong akkumulator = 0;
		var auslastung = 0;
		var byteStelle = 0;
		var mask = (1UL << d) - 1;
		for (var i = 0; i < n; i++)
		{
			// Loads whole bytes until d bits are available. 12-bit values up to 4095 are reduced,
			// so decoded keys stay below Q.
			while (auslastung < d)
			{
				akkumulator |= (ulong)bytes[byteStelle++] << auslastung;
				auslastung += 8;
			}
			var halb = (int)(akkumulator & mask);
			ziel[i] = d == 12 ? BarrettReduce(halb) : halb;
			akkumulator >>= d;
			auslastung -= d;
		}
	}

	/// <summary>Barrett-Reduktion modulo Q für nichtnegative Eingaben; nicht sekretabhängig.</summary>
	internal static int BarrettReduce(int c)
	{
		// Treats c as unsigned, subtracts the estimated quotient times Q plus one extra Q, then
		// adds Q back when the sign bit shows the result went negative.
		var t = c - (int)(((uint)c * 1290167UL) >> 32) * Q - Q;
		return t + ((t >> 31) & Q);
	}

	/// <summary>Polynom <paramref name="index"/> im flachen Vektor entspricht f[256·index + 0..255].</summary>
	private static Span<int> Polynom(int[] vektor, int index) => vektor.AsSpan(index * 256, 256);

	private static void CryptographicOperations_ZeroMemory(int[] d)
		=> CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(d.AsSpan()));

	/// <summary>ByteDecode_12-Ablehnung ungültiger Kodierung (FIPS 203, Abschnitt 7.2, Modulus-Check).</summary>
	private static bool ByteDecode12Pruefung(ReadOnlySpan<byte> ek)
	{
		// 1152 bytes form 384 groups of three bytes, each holding two 12-bit coefficients
		// low-first. For example, FF 0F 00 gives c1 = 4095, which is rejected. rho is not checked.
		for (var i = 0; i < 3 * 384; i += 3)
		{
			var c1 = ek[i] | ((ek[i + 1] & 0x0F) << 8);
			var c2 = (ek[i + 1] >> 4) | (ek[i + 2] << 4);
			if (c1 >= Q || c2 >= Q)
				return false;
		}
		return true;
	}

	/// <summary>Feste Tabelle ζ^BitUmdreher(i), i = 0 … 127 (FIPS 203, Abschnitt 4.3).</summary>
	private static readonly int[] NttZetas = TabelleErzeugen(false);
	/// <summary>Zwillingsbasiswurzeln ζ^(2·BitUmdreher(i)+1).</summary>
	private static readonly int[] ZwillingZetas = TabelleErzeugen(true);

	private static int[] TabelleErzeugen(bool zwilling)
	{
		var tabelle = new int[128];
		for (var i = 0; i < 128; i++)
		{
			// Reverses the 7 bits of i, so i = 1 gives 64, and the twin table then uses exponent
			// 129. z becomes 17^e mod Q by repeated multiplication.
			var umgedreht = 0;
			for (var j = 0; j < 7; j++)
				umgedreht |= ((i >> j) & 1) << (6 - j);
			var e = zwilling ? (2 * umgedreht + 1) : umgedreht;
			var z = 1;
			for (var k = 0; k < e; k++)
				z = z * 17 % Q;
			tabelle[i] = z;
		}
		return tabelle;
	}

	/// <summary>Negacyklische Faltung der Koeffizienten in der NTT-Domäne (FIPS 203, Algorithmus 11), additiv.</summary>
	private static void Negacyklisch(ReadOnlySpan<int> a, ReadOnlySpan<int> b, Span<int> ziel)
	{
		// Pair i is multiplied modulo X² − ζᵢ: c0 = a0b0 + a1b1ζᵢ and c1 = a0b1 + a1b0. Each
		// product is below Q² ≈ 1.1·10⁷, so the sums fit in an int. Results are added into ziel,
		// not stored over it.
		for (var i = 0; i < 128; i++)
		{
			var a0 = a[2 * i];
			var a1 = a[2 * i + 1];
			var b0 = b[2 * i];
			var b1 = b[2 * i + 1];
			var c0 = BarrettReduce(a0 * b0 + BarrettReduce(a1 * b1) * ZwillingZetas[i]);
			var c1 = BarrettReduce(a0 * b1 + a1 * b0);
			ziel[2 * i] = BarrettReduce(ziel[2 * i] + c0);
			ziel[2 * i + 1] = BarrettReduce(ziel[2 * i + 1] + c1);
		}
	}

	private static void NttTransformation(Span<int> polynom)
	{
		// Cooley–Tukey butterflies run from length 128 down to 2, taking zetas 1..127 in order. +Q
		// keeps the difference nonnegative for BarrettReduce.
		var i = 1;
		for (var laenge = 128; laenge >= 2; laenge >>= 1)
		{
			var anfang = 0;
			while (anfang < 256)
			{
				var zeta = NttZetas[i++];
				for (var j = anfang; j < anfang + laenge; j++)
				{
					var t = BarrettReduce(zeta * polynom[j + laenge]);
					polynom[j + laenge] = BarrettReduce(polynom[j] - t + Q);
					polynom[j] = BarrettReduce(polynom[j] + t);
				}
				anfang += 2 * laenge;
			}
		}
	}

	/// <summary>NTT⁻¹ samt Normierung mit 3303 = 128⁻¹ mod Q (FIPS 203, Algorithmus 10).</summary>
	private static void NttAufheben(Span<int> polynom)
	{
		// Gentleman–Sande butterflies run from length 2 up to 128, taking zetas from 127 down to
		// 1. The last loop then normalizes with 3303.
		var i = 127;
		for (var laenge = 2; laenge <= 128; laenge <<= 1)
		{
			var anfang = 0;
			while (anfang < 256)
			{
				var zeta = NttZetas[i--];
				for (var j = anfang; j < anfang + laenge; j++)
				{
					var t = polynom[j];
					polynom[j] = BarrettReduce(t + polynom[j + laenge]);
					polynom[j + laenge] = BarrettReduce(zeta * (polynom[j + laenge] - t + Q));
				}
				anfang += 2 * laenge;
			}
		}
		for (var j = 0; j < n; j++)
			polynom[j] = BarrettReduce(polynom[j] * 3303);
	}

	/// <summary>SamplePolyCBD mit η = 2 über SHAKE256(Saat ‖ Nonce) (FIPS 203, Algorithmus 8).</summary>
	private static void RauschnehmeBinomial2(ReadOnlySpan<byte> bausteine, byte nonce, Span<int> ziel)
	{
		// 128 bytes cover 256 coefficients at 4 bits each.
		Span<byte> bits = stackalloc byte[2 * 64];
		var shake = Keccak.Shake256();
		shake.Fuege(bausteine);
		var nonceByte = nonce;
		// The nonce follows the 32-byte seed as a single byte.
		shake.Fuege(new ReadOnlySpan<byte>(in nonceByte));
		shake.Lies(bits);
		shake.Leere();
		for (var i = 0; i < n; i++)
		{
			// Even i uses the low nibble and odd i the high one. Example: 0b0111 gives 2 − 1 = 1,
			// and 0b1100 gives 0 − 2, stored as 3327.
			var nibble = bits[i >> 1] >> (4 * (i & 1));
			var hoch = (nibble & 1) + ((nibble >> 1) & 1);
			var runter = ((nibble >> 2) & 1) + ((nibble >> 3) & 1);
			ziel[i] = BarrettReduce(hoch - runter + Q);
		}
		CryptographicOperations.ZeroMemory(bits);
	}
}
