/*
 * Applies the RC4 stream cipher. A 256-byte permutation is first mixed using the key, then each
 * output byte is the input byte XORed with a keystream byte taken from the evolving permutation.
 * Because XOR undoes itself, the same call both encrypts and decrypts. The array overload
 * allocates the output and forwards to the span overload.
 */
using System;

namespace AlnoTo.Krypto.Alt {
	/// <summary>
	/// RC4-Stromchiffrierungsalgorithmus.
	/// </summary>
	public static class Rc4 {
		/// <summary>
		/// Kodiert den Klartext mit dem RC4-Algorithmus.
		/// </summary>
		/// <param name="schluessel">Der Verschlüsselungsschlüssel.</param>
		/// <param name="eingabe">Der Klartext.</param>
		/// <param name="ausgabe">Der Chiffretext.</param>
		/// <exception cref="ArgumentException"></exception>
		public static void Wandle(System.ReadOnlySpan<byte> schluessel, System.ReadOnlySpan<byte> eingabe, System.Span<byte> ausgabe) {
			// An empty key would make the modulo by key length below divide by zero.
			if (schluessel.Length == 0) {
				throw new ArgumentException(global::StringTables.StringTable.GetString92(), global::StringTables.StringTable.GetString5());
			}
			// Exactly one keystream byte is produced per input byte, so both lengths must match.
			if (ausgabe.Length != eingabe.Length) {
				throw new ArgumentException(global::StringTables.StringTable.GetString8(), global::StringTables.StringTable.GetString9());
			}

			System.Span<byte> s = stackalloc byte[256];
			for (int i = 0; i < 256; i++) {
				s[i] = (byte)i;
			}

			int j = 0;

			// initialisieren
			for (int a = 0; a < 256; a++) {
				// Key bytes repeat cyclically: with a 5-byte key, position 7 uses key byte 2.
				j = (j + s[a] + schluessel[a % schluessel.Length]) % 256;
				byte t = s[a];
				s[a] = s[j];
				s[j] = t;
			}

			int i_ = 0,
				k = 0;

			// The keystream restarts from the key on every call, so a message split over two calls
			// encrypts differently than in one call.
			for (int n = 0; n < eingabe.Length; n++) {
				i_ = (i_ + 1) % 256;
				k = (k + s[i_]) % 256;

				byte t = s[i_];
				s[i_] = s[k];
				s[k] = t;

				ausgabe[n] = (byte)(eingabe[n] ^ s[(s[i_] + s[k]) % 256]);
			}
		}

		/// <summary>
		/// Kodiert den Klartext mit dem RC4-Algorithmus.
		/// </summary>
		/// <param name="schluessel">Der Verschlüsselungsschlüssel.</param>
		/// <param name="eingabe">Der Klartext.</param>
		/// <returns>Der Chiffretext.</returns>
		/// <exception cref="ArgumentException"></exception>
		public static byte[] Wandle(System.ReadOnlySpan<byte> schluessel, System.ReadOnlySpan<byte> eingabe) {
			byte[] ausgabe = new byte[eingabe.Length];
			Wandle(schluessel, eingabe, ausgabe);
			return ausgabe;
		}
	}
}
