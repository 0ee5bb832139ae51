/*
 * Sets up AES-256 encryption for writing a document. CreateFromEncryption draws a random 32-byte
 * file key, derives the 48-byte U entry and its encrypted key from the user password, then the O
 * entry and its encrypted key from the owner password with U mixed in, and encrypts a Perms block.
 * BuildEncryptDictionary emits all of these. Strings and streams are encrypted with that one file
 * key and a fresh random IV per call and decoded through KeyDerivation.DecryptAesCbc; object and
 * generation numbers are accepted but not used.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Security;
using Resources;

namespace Encryption
{
	/// <summary>
	/// AES-256-Verschlüsselung nach PDF 2.0 (Revision 6).
	/// </summary>
	internal sealed class StandardSecurityHandler : IByteCipher
	{
		/// <summary>
		/// Random 32-byte content key; the dictionary holds it only in encrypted form, as
		/// ownerEncryptedKey and userEncryptedKey.
		/// </summary>
		private readonly byte[] fileKey;
		private readonly int permissions;
		/// <summary>
		/// 48-byte O and U entries: a 32-byte validation hash, an 8-byte validation salt and an
		/// 8-byte key salt.
		/// </summary>
		private readonly byte[] ownerEntry;
		private readonly byte[] userEntry;
		/// <summary>
		/// The 32-byte file key encrypted under the owner or user key hash.
		/// </summary>
		private readonly byte[] ownerEncryptedKey;
		private readonly byte[] userEncryptedKey;
		/// <summary>
		/// 16-byte Perms block encrypted with the file key.
		/// </summary>
		private readonly byte[] permsValue;

		private StandardSecurityHandler(byte[] fileKey, int permissions, byte[] ownerEntry, byte[] userEntry,
			byte[] ownerEncryptedKey, byte[] userEncryptedKey, byte[] permsValue)
		{
			this.fileKey = fileKey;
			this.permissions = permissions;
			this.ownerEntry = ownerEntry;
			this.userEntry = userEntry;
			this.ownerEncryptedKey = ownerEncryptedKey;
			this.userEncryptedKey = userEncryptedKey;
			this.permsValue = permsValue;
		}

		/// <summary>
		/// Erstellt eine neue AES-256-Verschlüsselung (Revision 6) mit zufälligem Datei-Schlüssel.
		/// </summary>
		internal static StandardSecurityHandler CreateFromEncryption(PdfEncryption encryption)
		{
			ArgumentNullException.ThrowIfNull(encryption, StringTable.Br());

			byte[] fileKey = RandomNumberGenerator.GetBytes(32);
			int permissions = KeyDerivation.ToPermissionFlags(encryption.Permissions);
			byte[] userPassword = KeyDerivation.EncodeUtf8(encryption.UserPassword);
			// A null owner password falls back to the user password, so O and U are then derived
			// from the same bytes with different salts.
			byte[] ownerPassword = KeyDerivation.EncodeUtf8(encryption.OwnerPassword ?? encryption.UserPassword);

			byte[] userEncryptedKey;
			// U must be built first, because ComputeOwnerHash hashes it into O and into the owner
			// key; changing U afterwards would invalidate both.
			byte[] userEntry = CreateUserSalts(userPassword, out userEncryptedKey, fileKey);
			byte[] ownerEncryptedKey;
			byte[] ownerEntry = ComputeOwnerHash(ownerPassword, userEntry, out ownerEncryptedKey, fileKey);

			byte[] perms = CreatePerms(fileKey, permissions);
			return new StandardSecurityHandler(fileKey, permissions, ownerEntry, userEntry, ownerEncryptedKey, userEncryptedKey, perms);
		}

		PdfDictionary IByteCipher.GetDictionary()
			=> BuildEncryptDictionary();

		internal PdfDictionary BuildEncryptDictionary()
		{
			// A single crypt filter holding the integer 32 under the same key that holds 256 in
			// the outer dictionary. StringTable.Gj names it as its key in cf and as the value of
			// two further outer entries.
			PdfDictionary standardCryptFilter = new PdfDictionary
			{
				[StringTable.GH()] = new PdfName(StringTable.Gm()),
				[StringTable.N()] = new PdfInteger(32)
			};
			PdfDictionary cf = new PdfDictionary
			{
				[StringTable.Gj()] = standardCryptFilter
			};

			// Every call builds new dictionary objects from the fields fixed at construction.
			return new PdfDictionary
			{
				[StringTable.n()] = new PdfName(StringTable.Ge()),
				[StringTable.GF()] = new PdfInteger(5),
				[StringTable.aS()] = new PdfInteger(6),
				[StringTable.N()] = new PdfInteger(256),
				[StringTable.Gf()] = new PdfInteger(permissions),
				[StringTable.GG()] = new PdfString(ownerEntry, false),
				[StringTable.Gg()] = new PdfString(userEntry, false),
				[StringTable.GP()] = new PdfString(ownerEncryptedKey, false),
				[StringTable.Gp()] = new PdfString(userEncryptedKey, false),
				[StringTable.GQ()] = new PdfString(permsValue, false),
				[StringTable.GJ()] = cf,
				[StringTable.GK()] = new PdfName(StringTable.Gj()),
				[StringTable.Gk()] = new PdfName(StringTable.Gj()),
				[StringTable.GL()] = PdfBoolean.True
			};
		}

		internal byte[] EncryptBytes(ReadOnlySpan<byte> bytes, int objectNumber, int generationNumber)
			=> Encrypt(bytes);

		byte[] IByteCipher.Encode(ReadOnlySpan<byte> bytes, int objectNumber, int generationNumber)
			=> EncryptBytes(bytes, objectNumber, generationNumber);

		/// <summary>
		/// Streams take the same path as strings, so both come out as IV plus padded ciphertext.
		/// </summary>
		internal byte[] EncryptStreamBytes(ReadOnlySpan<byte> bytes, int objectNumber, int generationNumber)
			=> Encrypt(bytes);

		/// <summary>
		/// Reverses Encrypt by reading the IV from the first 16 bytes; short, misaligned or wrongly
		/// padded input throws InvalidDataException.
		/// </summary>
		byte[] IByteCipher.Decode(ReadOnlySpan<byte> bytes, int objectNumber, int generationNumber)
			=> KeyDerivation.DecryptAesCbc(fileKey, bytes);

		/// <summary>
		/// AES-256-CBC-Verschlüsselung mit zufälligem IV, PKCS#7-Padding — auf jedem String bzw. Stream identisch (nur der Dateischlüssel ist hier beteiligt; pro Objekt wird nichts neu abgeleitet).
		/// </summary>
		private byte[] Encrypt(ReadOnlySpan<byte> bytes)
		{
			// A fresh IV on each call makes equal plaintexts encrypt to different outputs.
			byte[] iv = RandomNumberGenerator.GetBytes(16);
			return KeyDerivation.EncryptAesCbcWithIv(fileKey, iv, bytes);
		}

		/// <summary>
		/// Erzeugt den Benutzer-Eintrag U (48 Byte: Hashwert, Validierungs- und Schlüsselsalt) sowie den damit verschlüsselten Datei-Schlüssel.
		/// </summary>
		private static byte[] CreateUserSalts(byte[] userPassword, out byte[] userEncryptedKey, byte[] fileKey)
		{
			byte[] validationSalt = RandomNumberGenerator.GetBytes(8);
			byte[] keySalt = RandomNumberGenerator.GetBytes(8);
			// Revision 6 hashing of the user password with the validation salt and no extra data.
			byte[] userValidationHash = KeyDerivation.ComputeSha256Hash(userPassword, validationSalt, 6);

			byte[] u = new byte[48];
			userValidationHash.CopyTo(u, 0);
			validationSalt.CopyTo(u, 32);
			keySalt.CopyTo(u, 40);

			byte[] userKeyHash = KeyDerivation.ComputeSha256Hash(userPassword, keySalt, 6);
			// A zero IV without padding works because the 32-byte file key is exactly two AES
			// blocks, so userEncryptedKey is 32 bytes.
			userEncryptedKey = KeyDerivation.EncryptAesCbcNoPadding(userKeyHash, new byte[16], fileKey);
			return u;
		}

		/// <summary>
		/// Erzeugt den Besitzer-Eintrag O (unter Einbeziehung des Benutzer-Eintrags U) sowie den damit verschlüsselten Datei-Schlüssel.
		/// </summary>
		private static byte[] ComputeOwnerHash(byte[] ownerPassword, byte[] userEntry, out byte[] ownerEncryptedKey, byte[] fileKey)
		{
			byte[] validationSalt = RandomNumberGenerator.GetBytes(8);
			byte[] keySalt = RandomNumberGenerator.GetBytes(8);
			// Unlike the user side, U is appended as extra data to both owner hashes.
			byte[] ownerValidationHash = KeyDerivation.ComputeSha256Hash(ownerPassword, validationSalt, 6, userEntry);

			byte[] o = new byte[48];
			ownerValidationHash.CopyTo(o, 0);
			validationSalt.CopyTo(o, 32);
			keySalt.CopyTo(o, 40);

			byte[] ownerKeyHash = KeyDerivation.ComputeSha256Hash(ownerPassword, keySalt, 6, userEntry);
			ownerEncryptedKey = KeyDerivation.EncryptAesCbcNoPadding(ownerKeyHash, new byte[16], fileKey);
			return o;
		}

		/// <summary>
		/// Erzeugt den verschlüsselten Permissions-Eintrag Perms.
		/// </summary>
		private static byte[] CreatePerms(byte[] fileKey, int permissions)
		{
			// Layout: bytes 0–3 hold the permissions low byte first, 4–7 are 0xFF, 8–11 are the
			// letters T, a, d, b, and 12–15 are random; the 16 bytes form exactly one ECB block.
			byte[] perms = new byte[16];
			perms[0] = (byte)permissions;
			perms[1] = (byte)(permissions >> 8);
			perms[2] = (byte)(permissions >> 16);
			perms[3] = (byte)(permissions >> 24);
			perms[4] = 0xff;
			perms[5] = 0xff;
			perms[6] = 0xff;
			perms[7] = 0xff;
			perms[8] = (byte)'T';
			perms[9] = (byte)'a';
			perms[10] = (byte)'d';
			perms[11] = (byte)'b';
			RandomNumberGenerator.Fill(perms.AsSpan(12, 4));
			return KeyDerivation.EncryptAesEcb(fileKey, perms);
		}
	}
}
