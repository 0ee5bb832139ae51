/*
 * Implements the Keccak sponge for SHA3-256, SHA3-512, SHAKE128 and SHAKE256. An instance takes
 * input through Fuege in blocks of the rate size. The first call to Lies pads the input and
 * switches to squeezing, and Leere zeroes the state and the buffer. Block is the input buffer
 * while absorbing and the output buffer while squeezing, with BlockFill counting the bytes filled
 * or handed out. Fuege throws once squeezing has begun, and the static one-shot methods run Fuege,
 * Lies and Leere on a fresh instance.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AlnoTo.Krypto;

#pragma warning disable RS0030 // Use UTF-8 APIs

/// <summary>
/// Keccak-Permutation (Schwammkonstruktion) für die FIPS-202-Funktionen
/// SHA3-256, SHA3-512, SHAKE128 und SHAKE256.
/// </summary>
public sealed class Keccak
{
	private const int Runden = 24;

	/// <summary>
	/// 25 lanes of 64 bits; lane (x, y) sits at index x + 5y.
	/// </summary>
	private readonly ulong[] Zustand = new ulong[25];
	private readonly byte[] Block;
	private readonly byte Domaenentrennung;
	private int BlockFill;
	private bool Ausgabephase;

	private static readonly ulong[] RundenKonstanten = ErzeugeRundenKonstanten();
	private static readonly int[] Rotationen = ErzeugeRotationen();

	private Keccak(int blockLaenge, byte domaenentrennung)
	{
		Block = new byte[blockLaenge];
		Domaenentrennung = domaenentrennung;
	}

	/// <summary>
	/// The rate in bytes is 200 minus twice the security level: 136 for SHA3-256, 72 for SHA3-512,
	/// 168 for SHAKE128 and 136 for SHAKE256. 0x06 and 0x1F hold the domain suffix bits together
	/// with the first padding bit.
	/// </summary>
	public static Keccak Sha3x256() => new(136, 0x06);
	public static Keccak Sha3x512() => new(72, 0x06);
	public static Keccak Shake128() => new(168, 0x1F);
	public static Keccak Shake256() => new(136, 0x1F);

	public static void Sha3x256(ReadOnlySpan<byte> eingabe, Span<byte> ziel)
		=> Quersumme(Sha3x256(), eingabe, ziel, 32);

	public static void Sha3x512(ReadOnlySpan<byte> eingabe, Span<byte> ziel)
		=> Quersumme(Sha3x512(), eingabe, ziel, 64);

	/// <summary>
	/// The expected length is taken from ziel itself, so for the SHAKE variants the length check in
	/// Quersumme always passes.
	/// </summary>
	public static void Shake128(ReadOnlySpan<byte> eingabe, Span<byte> ziel)
		=> Quersumme(Shake128(), eingabe, ziel, ziel.Length);

	public static void Shake256(ReadOnlySpan<byte> eingabe, Span<byte> ziel)
		=> Quersumme(Shake256(), eingabe, ziel, ziel.Length);

	/// <summary>Nimmt weitere Daten in die laufende Quersumme auf.</summary>
	public void Fuege(ReadOnlySpan<byte> daten)
	{
		if (Ausgabephase)
			throw new InvalidOperationException(StringTables.StringTable.GetString40());
		while (!daten.IsEmpty)
		{
			// Copies only up to the end of the block. A full block is absorbed at once, so
			// BlockFill is always below Block.Length when Fuege returns.
			var uebernahme = Math.Min(daten.Length, Block.Length - BlockFill);
			daten[..uebernahme].CopyTo(Block.AsSpan(BlockFill));
			BlockFill += uebernahme;
			daten = daten[uebernahme..];
			if (BlockFill == Block.Length)
			{
				Absorbiere();
				BlockFill = 0;
			}
		}
	}

	/// <summary>Liefert beliebig viele Ausgabebytes; weitere Aufrufe setzen die Ausgabe fort.</summary>
	public void Lies(Span<byte> ziel)
	{
		if (!Ausgabephase)
		{
			// Bytes after the data are zeroed, the domain byte goes at the first free position and
			// 0x80 into the last byte. If BlockFill is Block.Length − 1, both land in one byte:
			// 0x06 ^ 0x80 = 0x86.
			Block.AsSpan(BlockFill).Clear();
			Block[BlockFill] ^= Domaenentrennung;
			Block[^1] ^= 0x80;
			Absorbiere();
			Presse();
			Ausgabephase = true;
		}
		while (!ziel.IsEmpty)
		{
			// During output BlockFill counts bytes already handed out. An exhausted block triggers
			// one more permutation without absorbing anything.
			if (BlockFill == Block.Length)
			{
				KeccakF1600(Zustand);
				Presse();
			}
			var entnommenBytes = Math.Min(ziel.Length, Block.Length - BlockFill);
			Block.AsSpan(BlockFill, entnommenBytes).CopyTo(ziel);
			BlockFill += entnommenBytes;
			ziel = ziel[entnommenBytes..];
		}
	}

	/// <summary>Löscht den sensiblen Zwischenzustand (Zustand und Puffer).</summary>
	public void Leere()
	{
		// Only zeroes memory; Ausgabephase and BlockFill keep their values.
		CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(Zustand.AsSpan()));
		CryptographicOperations.ZeroMemory(Block);
	}

	/// <summary>Keccak-f[1600].</summary>
	internal static void KeccakF1600(Span<ulong> zustand)
	{
		Span<ulong> spalten = stackalloc ulong[5];
		Span<ulong> b = stackalloc ulong[25];
		for (var runde = 0; runde < Runden; runde++)
		{
			// θ
			for (var x = 0; x < 5; x++)
				spalten[x] = zustand[x] ^ zustand[x + 5] ^ zustand[x + 10] ^ zustand[x + 15] ^ zustand[x + 20];
			for (var x = 0; x < 5; x++)
			{
				// θ: each column is XORed with the parity of column x−1 and the parity of column
				// x+1 rotated by one. (x + 4) % 5 gives x−1 without going negative.
				var t = spalten[(x + 4) % 5] ^ BitOperations.RotateLeft(spalten[(x + 1) % 5], 1);
				for (var y = 0; y < 25; y += 5)
					zustand[x + y] ^= t;
			}
			// ρ und π
			for (var x = 0; x < 5; x++)
				for (var y = 0; y < 5; y++)
					b[y + 5 * ((2 * x + 3 * y) % 5)] = BitOperations.RotateLeft(zustand[x + 5 * y], Rotationen[x + 5 * y]);
			// χ
			for (var y = 0; y < 25; y += 5)
				for (var x = 0; x < 5; x++)
					zustand[x + y] = b[x + y] ^ (~b[(x + 1) % 5 + y] & b[(x + 2) % 5 + y]);
			// ι
			zustand[0] ^= RundenKonstanten[runde];
		}
	}

	private static void Quersumme(Keccak schwamm, ReadOnlySpan<byte> eingabe, Span<byte> ziel, int erwartet)
	{
		// Fixes the output length: 32 bytes for SHA3-256 and 64 for SHA3-512.
		ArgumentOutOfRangeException.ThrowIfNotEqual(ziel.Length, erwartet, StringTables.StringTable.GetString41());
		schwamm.Fuege(eingabe);
		schwamm.Lies(ziel);
		schwamm.Leere();
	}

	private void Absorbiere()
	{
		// XORs rate/8 lanes read little-endian, for example 17 lanes for 136 bytes, then permutes.
		for (var lane = 0; lane < Block.Length / 8; lane++)
			Zustand[lane] ^= BinaryPrimitives.ReadUInt64LittleEndian(Block.AsSpan(8 * lane));
		KeccakF1600(Zustand);
	}

	private void Presse()
	{
		for (var lane = 0; lane < Block.Length / 8; lane++)
			BinaryPrimitives.WriteUInt64LittleEndian(Block.AsSpan(8 * lane), Zustand[lane]);
		BlockFill = 0;
	}

	private static ulong[] ErzeugeRundenKonstanten()
	{
		var konstanten = new ulong[Runden];
		// LFSR aus FIPS 202, Algorithmus 5
		var r = 1;
		// 168 = 24 rounds × 7 LFSR outputs. Output i sets bit 2^(i%7) − 1 of constant i/7, that is
		// bit 0, 1, 3, 7, 15, 31 or 63.
		for (var i = 0; i < 168; i++)
		{
			if ((r & 1) != 0)
				konstanten[i / 7] |= 1UL << ((1 << (i % 7)) - 1);
			// Shifts the 8-bit LFSR. When bit 7 falls out, XOR with 0x71 reduces by x⁸+x⁶+x⁵+x⁴+1.
			r = ((r << 1) ^ ((r >> 7) * 0x71)) & 0xFF;
		}
		return konstanten;
	}

	private static int[] ErzeugeRotationen()
	{
		var rotationen = new int[25];
		var x = 1;
		var y = 0;
		// Walks the 24 lanes other than (0,0), which keeps offset 0. For example, t = 0 gives lane
		// (1,0) offset 1, and the next step gives lane (0,2) offset 3.
		for (var t = 0; t < 24; t++)
		{
			rotationen[x + 5 * y] = ((t + 1) * (t + 2) / 2) % 64;
			(x, y) = (y, (2 * x + 3 * y) % 5);
		}
		return rotationen;
	}
}
