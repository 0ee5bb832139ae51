/*
 * Computes a 16-byte MD5 digest. The input is copied into a zero-filled buffer padded to a whole
 * number of 64-byte blocks. Each block is read as sixteen little-endian words and mixed in 64
 * steps into four running state words. Those words are then written out little-endian. The
 * per-step shift table verschiebungen and constant table konstanten are built once and indexed by step number.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Numerics;

namespace AlnoTo.Krypto.Alt {
	/// <summary>
	/// Tragbare MD5-Implementierung nach RFC 1321 mit Klein-Endian-Nachrichtenwörtern.
	/// </summary>
	public static class Md5 {		
		private static readonly int[] verschiebungen = [7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 4, 11, 16, 23,
			4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21];

		/// <summary>
		/// Entry i holds the integer part of |sin(i + 1)| times 2^32, and step i of every block
		/// adds it.
		/// </summary>
		private static readonly uint[] konstanten = Enumerable.Range(0, 64).Select(a => (uint)System.Math.Floor(System.Math.Abs(System.Math.Sin(a + 1)) * 4294967296)).ToArray();

		/// <summary>
		/// Die Hash-Länge in Bytes.
		/// </summary>
		public const int HashLaenge = 128 / 8;

		/// <summary>
		/// Berechnet den MD5-Hash von Daten.
		/// </summary>
		/// <param name="daten"></param>
		/// <returns></returns>
		public static byte[] Hash(System.ReadOnlySpan<byte> daten) {
			// 64-Byte-Blöcke
			int e = (daten.Length + 9 + 63) / 64 * 64;

			// For 55 input bytes, (55 + 9 + 63) / 64 * 64 gives 64. For 56 bytes it gives 128,
			// because the marker byte and the 8-byte length no longer fit in one block. Empty
			// input yields one 64-byte block.
			byte[] bytes = new byte[e];
			daten.CopyTo(bytes);
			// The new array is already zeroed, so only the marker needs writing. The index is
			// always in range because e reserves at least 9 bytes beyond the data.
			bytes[daten.Length] = 128;

			// Padding:
			// 1. 0x80
			// n. 0x00, so dass die Länge 448 mod 512 Bit ist
			// n. 8 Bytes, Nachrichtenlänge in Bit als Klein-Endian-Ganzzahl

			BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(e - 8), (ulong)daten.Length * 8);

			uint g0 = 0x67452301,
				g1 = 0xEFCDAB89,
				g2 = 0x98BADCFE,
				g3 = 0x10325476;

			// Sized by HashLaenge, whose value 16 is also the number of words per block.
			Span<uint> m = stackalloc uint[HashLaenge];
			for (int chunk = 0; chunk < e; chunk += 64) {
				// lies 512-Bit-Block als 16 Wörter
				for (int i = 0; i < HashLaenge; i++) {
					m[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(chunk + i * 4));
				}

				// 4 Durchläufe mit 16 Operationen
				uint a = g0,
					b = g1,
					x = g2,
					funnyNoemer = g3;

				for (int i = 0; i < 64; i++) {
					uint f;
					int g;

					// i / 16 selects the round, and each round has its own function f and its own
					// order g for taking message words. For example, step 20 uses word (5 * 20 +
					// 1) % 16 = 5.
					switch (i / HashLaenge) {
						case 0:
							f = (b & x) | (~b & funnyNoemer);
							g = i;
							break;

						case 1:
							f = (funnyNoemer & b) | (~funnyNoemer & x);
							g = (5 * i + 1) % HashLaenge;
							break;

						case 2:
							f = b ^ x ^ funnyNoemer;
							g = (3 * i + 5) % HashLaenge;
							break;

						default:
							f = x ^ (b | ~funnyNoemer);
							g = (7 * i) % HashLaenge;
							break;
					}

					uint temp = b + BitOperations.RotateLeft(a + f + konstanten[i] + m[g], verschiebungen[i]);

					// The four registers shift by one position, and the freshly computed sum
					// becomes b.
					a = funnyNoemer;
					funnyNoemer = x;
					x = b;
					b = temp;
				}

				// Adding the block result to the running state chains the blocks, so the digest
				// depends on every earlier block.
				g0 += a;
				g1 += b;
				g2 += x;
				g3 += funnyNoemer;
			}

			byte[] bytes_ = new byte[HashLaenge];
			BinaryPrimitives.WriteUInt32LittleEndian(bytes_, g0);
			BinaryPrimitives.WriteUInt32LittleEndian(bytes_.AsSpan(4), g1);
			BinaryPrimitives.WriteUInt32LittleEndian(bytes_.AsSpan(8), g2);
			BinaryPrimitives.WriteUInt32LittleEndian(bytes_.AsSpan(12), g3);
			return bytes_;
		}
	}
}
