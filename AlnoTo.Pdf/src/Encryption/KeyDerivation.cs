/*
 * Derives and applies the keys for PDF standard-security encryption. The MD5/RC4 path pads a
 * password and hashes it with the owner value, permissions and file ID into a file key, then into
 * per-object keys. The SHA-2 path (revision 5 and above) hashes UTF-8 password bytes with salts
 * and runs AES over the results. All members are stateless static helpers, and DefaultPadding is
 * the only shared data, read by PadPassword and ComputeRc4Key. The AES helpers turn
 * CryptographicException into InvalidDataException, and on a browser platform they throw
 * PlatformNotSupportedException before any AES object is created.
 */
using AlnoTo.Krypto.Alt;
using System;
using System.IO;
using System.Text;
using AlnoTo.Pdf.Security;
using System.Collections.Generic;
using System.Security.Cryptography;
using Resources;

namespace Encryption
{
	internal static class KeyDerivation
	{
		/// <summary>
		/// Fixed 32-byte fill that PadPassword appends after the password bytes and that
		/// ComputeRc4Key hashes ahead of the file ID.
		/// </summary>
		internal static ReadOnlySpan<byte> DefaultPadding =>
		[
			0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
			0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
		];

		/// <summary>
		/// Writes exactly 32 bytes into padded, which must hold at least 32: up to 32 password
		/// characters, each cut to its low 8 bits by the byte cast, then the start of
		/// DefaultPadding. Example: "abc" gives 3 password bytes followed by DefaultPadding[0..29].
		/// An empty password yields DefaultPadding unchanged, characters beyond the 32nd are
		/// dropped, and a null password throws at password.Length.
		/// </summary>
		internal static void PadPassword(string password, Span<byte> padded)
		{
			Span<byte> pwBytes = stackalloc byte[Math.Min(password.Length, 32)];

			for (int i = 0; i < pwBytes.Length; i++)
				pwBytes[i] = (byte)password[i];

			pwBytes.CopyTo(padded);

			for (int i = pwBytes.Length; i < 32; i++)
				padded[i] = DefaultPadding[i - pwBytes.Length];
		}

		/// <summary>
		/// Pads the password and hands the 32 bytes to ComputeFileKey; the stack buffer never
		/// leaves this call.
		/// </summary>
		internal static byte[] DeriveKeyFromPassword(string password, ReadOnlySpan<byte> ownerValue, int permissions,
			ReadOnlySpan<byte> firstFileId, int revision, int length, bool encryptMetadata)
		{
			Span<byte> padded = stackalloc byte[32];
			PadPassword(password, padded);
			return ComputeFileKey(padded, ownerValue, permissions, firstFileId, revision, length, encryptMetadata);
		}

		/// <summary>
		/// Builds the MD5 input in this fixed order: the 32-byte padded password, at most 32 bytes
		/// of the owner value, the permissions as four bytes, the whole file ID, and, from revision
		/// 4 with unencrypted metadata, four 0xFF bytes. The digest, rehashed from revision 3, is
		/// cut to length bytes.
		/// </summary>
		internal static byte[] ComputeFileKey(ReadOnlySpan<byte> paddedPassword, ReadOnlySpan<byte> ownerValue,
			int permissions, ReadOnlySpan<byte> firstFileId, int revision, int length, bool encryptMetadata)
		{
			List<byte> md5Input = new List<byte>(96);
			md5Input.AddRange(paddedPassword.ToArray());
			md5Input.AddRange(ownerValue.Slice(0, Math.Min(32, ownerValue.Length)).ToArray());
			// Low byte first, so permissions -4 (0xFFFFFFFC) adds FC FF FF FF.
			md5Input.Add((byte)permissions);
			md5Input.Add((byte)(permissions >> 8));
			md5Input.Add((byte)(permissions >> 16));
			md5Input.Add((byte)(permissions >> 24));
			md5Input.AddRange(firstFileId.ToArray());

			if (revision >= 4 && !encryptMetadata)
				md5Input.AddRange(new ArrayReadOnlyWrapper<byte>(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }));

			byte[] hash = Md5.Hash(md5Input.ToArray());

			// Each of the 50 rounds hashes only the first length bytes of the previous digest, so
			// length must not exceed the digest size or the range slice throws.
			if (revision >= 3)
			{
				for (int i = 0; i < 50; i++)
					hash = Md5.Hash(hash[..length]);
			}

			return hash[..length];
		}

		/// <summary>
		/// Appends to the file key the low three bytes of the object number and the low two bytes
		/// of the generation number, low byte first. For AES it also adds the four suffix bytes,
		/// then hashes the whole.
		/// </summary>
		internal static byte[] ComputeObjectKey(byte[] fileKey, int objectNumber, int generationNumber, bool addAesSuffix)
		{
			List<byte> key = new List<byte>(fileKey.Length + 9);
			key.AddRange(fileKey);
			key.Add((byte)objectNumber);
			key.Add((byte)(objectNumber >> 8));
			key.Add((byte)(objectNumber >> 16));
			key.Add((byte)generationNumber);
			key.Add((byte)(generationNumber >> 8));

			if (addAesSuffix)
				key.AddRange(new ArrayReadOnlyWrapper<byte>(new byte[] { 0x73, 0x41, 0x6C, 0x54 })); //sAlT

			byte[] hash = Md5.Hash(key.ToArray());
			// Key size is file key length plus 5, capped at 16: a 5-byte file key gives 10 bytes,
			// and a 16-byte one gives 16.
			int keyLength = Math.Min(fileKey.Length + 5, 16);
			return hash[..keyLength];
		}

		/// <summary>
		/// Hashes DefaultPadding followed by the file ID into a seed and passes it through
		/// Rc4.Wandle with encryptionKey. It then runs 19 more Wandle steps keyed by encryptionKey
		/// XORed with 1 to 19 and returns the first 16 bytes.
		/// </summary>
		internal static byte[] ComputeRc4Key(byte[] encryptionKey, ReadOnlySpan<byte> firstFileId)
		{
			List<byte> payload = new List<byte>(32 + 16); //EncryptionKeyPad + firstFileId, Exakte Reservierung
			payload.AddRange(DefaultPadding.ToArray());
			payload.AddRange(firstFileId.ToArray());

			byte[] seed = Md5.Hash(payload.ToArray());
			byte[] encrypted = Rc4.Wandle(encryptionKey, seed);
			Span<byte> varied = stackalloc byte[encryptionKey.Length];

			// Round r XORs every key byte with the same r, e.g. key byte 0x10 becomes 0x11 in
			// round 1 and 0x03 in round 19. varied can be reused because each round overwrites all
			// of it.
			for (int r = 1; r <= 19; r++)
			{
				for (int i = 0; i < encryptionKey.Length; i++)
					varied[i] = (byte)(encryptionKey[i] ^ r);

				encrypted = Rc4.Wandle(varied, encrypted);
			}

			return encrypted.AsSpan(0, 16).ToArray();
		}

		/// <summary>
		/// Same padding and MD5 rounds as ComputeFileKey, but over the padded password alone, with
		/// no owner value, permissions or file ID; length has the same upper bound.
		/// </summary>
		internal static byte[] ComputeHashedKey(string password, int revision, int length)
		{
			Span<byte> padded = stackalloc byte[32];
			PadPassword(password, padded);
			byte[] hash = Md5.Hash(padded.ToArray());

			if (revision >= 3)
			{
				for (int i = 0; i < 50; i++)
					hash = Md5.Hash(hash[..length]);
			}

			return hash[..length];
		}

		/// <summary>
		/// Needs at least 32 bytes of userValue, or Slice throws, and uses only those. Revision 2
		/// makes a single Wandle call with ownerHash, while later revisions chain 20 calls.
		/// </summary>
		internal static byte[] DecryptRc4Chain(ReadOnlySpan<byte> ownerHash, ReadOnlySpan<byte> userValue, int revision)
		{
			byte[] userKey = userValue.Slice(0, 32).ToArray();

			if (revision == 2)
				return Rc4.Wandle(ownerHash, userKey);

			Span<byte> xorKey = stackalloc byte[ownerHash.Length];

			// Walks the XOR keys from 19 down to 1 and ends with the unmodified ownerHash. This is
			// the reverse of ComputeRc4Key, which uses the plain key first and then 1 to 19.
			for (int i = 19; i >= 1; i--)
			{
				for (int j = 0; j < ownerHash.Length; j++)
					xorKey[j] = (byte)(ownerHash[j] ^ i);

				userKey = Rc4.Wandle(xorKey, userKey);
			}

			return Rc4.Wandle(ownerHash, userKey);
		}

		/// <summary>
		/// The constant equals ~0xF3F, so bits 0 and 1 are always clear, bits 2–5 and 8–11 come
		/// from permissions, and every other bit is set. Example: no permissions gives -3904, and a
		/// value of 4 gives -3900.
		/// </summary>
		internal static int ToPermissionFlags(PdfPermissions permissions) => (~0x3 & ~0xF3C)
			| ((int)permissions & 0xF3C);

		/// <summary>
		/// Each round concatenates password, current key and extra, repeats that 64 times and
		/// AES-128-CBC encrypts it, using key bytes 0–15 as the AES key and 16–31 as the IV.
		/// SHA-256, -384 or -512 of the result becomes the next key. key must start with at least
		/// 32 bytes, and the first 32 bytes of the final key are returned.
		/// </summary>
		internal static byte[] ComputeRevision6Hash(byte[] password, byte[] key, ReadOnlySpan<byte> extra = default)
		{
			if (OperatingSystem.IsBrowser())
				throw new PlatformNotSupportedException(StringTable.bE());

			int round;

			using (Aes enc = Aes.Create())
			{
				enc.Mode = CipherMode.CBC;
				enc.Padding = PaddingMode.None;

				using (var sha256 = SHA256.Create())
				{
					using (var sha384 = SHA384.Create())
					{
						using (var sha512 = SHA512.Create())
						{
							round = 0;
							byte[] input, message, expanded, hash;

							do
							{
								input = new byte[password.Length + key.Length + extra.Length];
								password.CopyTo(input, 0);
								key.CopyTo(input, password.Length);
								extra.CopyTo(input.AsSpan(password.Length + key.Length));

								// Because the block is repeated 64 times, the message length is a
								// multiple of 16 for any input length, so CBC without padding
								// accepts it.
								message = new byte[input.Length * 64];

								for (int i = 0; i < 64; i++)
									input.CopyTo(message, i * input.Length);

								enc.Key = key[..16];
								enc.IV = key[16..32];

								using (ICryptoTransform transform = enc.CreateEncryptor())
									expanded = transform.TransformFinalBlock(message, 0, message.Length);

								// Summing the first 16 bytes and taking mod 3 gives the same
								// remainder as reading them as one big-endian number, since 256 ≡
								// 1 (mod 3). Example: a sum of 400 gives 400 % 3 = 1, which
								// selects SHA-384.
								int sum = 0;

								for (int i = 0; i < 16; i++)
									sum += expanded[i];

								switch (sum % 3)
								{
									case 0: hash = sha256.ComputeHash(expanded); break;
									case 1: hash = sha384.ComputeHash(expanded); break;
									default: hash = sha512.ComputeHash(expanded); break;
								}

								// The new key is 32, 48 or 64 bytes, so the input length changes
								// between rounds; only the first 32 bytes feed AES and the result.
								// The loop runs at least 64 rounds and then stops only once the
								// last byte of expanded is at most round - 32. For example, after
								// round 64 a last byte of 32 or less ends it.
								key = hash;
								round++;
							}
							while (round < 64 || expanded[expanded.Length - 1] > round - 32);

							return key[..32];
						}
					}
				}
			}
		}

		/// <summary>
		/// Hashes password, salt and extra with SHA-256. Revision 5 returns that digest, and any
		/// other revision passes password, digest and extra to ComputeRevision6Hash with the digest
		/// as the first key, which also brings in its browser check.
		/// </summary>
		internal static byte[] ComputeSha256Hash(byte[] password, ReadOnlySpan<byte> salt, int revision, ReadOnlySpan<byte> extra = default)
		{
			using (var sha256 = SHA256.Create())
			{
				byte[] input = new byte[password.Length + salt.Length + extra.Length];
				password.CopyTo(input, 0);
				salt.CopyTo(input.AsSpan(password.Length));
				extra.CopyTo(input.AsSpan(password.Length + salt.Length));

				byte[] hash = sha256.ComputeHash(input);

				if (revision == 5)
					return hash;

				return ComputeRevision6Hash(password, hash, extra);
			}
		}

		internal static byte[] EncodeUtf8(string password) => Encoding.UTF8.GetBytes(password);

		/// <summary>
		/// Expects a 16-byte IV followed by the ciphertext, the layout EncryptAesCbcWithIv
		/// produces, and strips PKCS#7 padding.
		/// </summary>
		internal static byte[] DecryptAesCbc(byte[] file, ReadOnlySpan<byte> data)
		{
			if (OperatingSystem.IsBrowser())
				throw new PlatformNotSupportedException(StringTable.bE());

			// Requires one IV block, at least one cipher block, and a whole number of 16-byte
			// blocks after the IV: 32 or 48 bytes pass, 40 fails.
			if (data.Length < 32 || (data.Length - 16) % 16 != 0)
				throw new InvalidDataException(StringTable.be());

			byte[] iv = data[..16].ToArray();
			byte[] cipher = data[16..].ToArray();

			try
			{
				using (Aes aes = Aes.Create())
				{
					aes.Key = file;
					aes.IV = iv;
					aes.Mode = CipherMode.CBC;
					aes.Padding = PaddingMode.PKCS7;

					using (ICryptoTransform transform = aes.CreateDecryptor())
						return transform.TransformFinalBlock(cipher, 0, cipher.Length);
				}
			}
			catch (CryptographicException ex)
			{
				// Any CryptographicException, such as invalid padding after decryption, becomes
				// InvalidDataException with the original as inner exception.
				throw new InvalidDataException(StringTable.bF(), ex);
			}
		}

		/// <summary>
		/// Returns the IV followed by the PKCS#7-padded ciphertext, and iv must be 16 bytes.
		/// Padding always adds 1 to 16 bytes, so 5 data bytes give a 32-byte result and 16 give 48.
		/// </summary>
		internal static byte[] EncryptAesCbcWithIv(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> data)
		{
			if (OperatingSystem.IsBrowser())
				throw new PlatformNotSupportedException(StringTable.bE());

			try
			{
				using (Aes aes = Aes.Create())
				{
					aes.Key = key;
					aes.IV = iv.ToArray();
					aes.Mode = CipherMode.CBC;
					aes.Padding = PaddingMode.PKCS7;

					using (ICryptoTransform encryptor = aes.CreateEncryptor())
					{
						byte[] bytes = data.ToArray();
						byte[] cipherText = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
						byte[] box = new byte[16 + cipherText.Length];
						iv.CopyTo(box.AsSpan(0, 16));
						cipherText.CopyTo(box.AsSpan(16));
						return box;
					}
				}
			}
			catch (CryptographicException ex)
			{
				throw new InvalidDataException(StringTable.bf(), ex);
			}
		}

		/// <summary>
		/// CBC with no padding and no IV prefix, so data must be a whole number of 16-byte blocks
		/// and the output is exactly as long. Other lengths fail and are rethrown as
		/// InvalidDataException.
		/// </summary>
		internal static byte[] EncryptAesCbcNoPadding(byte[] key, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> data)
		{
			if (OperatingSystem.IsBrowser())
				throw new PlatformNotSupportedException(StringTable.bE());

			try
			{
				using (Aes aes = Aes.Create())
				{
					aes.Key = key;
					aes.IV = iv.ToArray();
					aes.Mode = CipherMode.CBC;
					aes.Padding = PaddingMode.None;
					using (ICryptoTransform encryptor = aes.CreateEncryptor())
					{
						byte[] bytes = data.ToArray();
						return encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
					}
				}
			}
			catch (CryptographicException ex)
			{
				throw new InvalidDataException(StringTable.bf(), ex);
			}
		}

		/// <summary>
		/// ECB without IV or padding: each 16-byte block is encrypted on its own, so data length
		/// must be a multiple of 16.
		/// </summary>
		internal static byte[] EncryptAesEcb(byte[] key, ReadOnlySpan<byte> data)
		{
			if (OperatingSystem.IsBrowser())
				throw new PlatformNotSupportedException(StringTable.bE());

			try
			{
				using (Aes aes = Aes.Create())
				{
					aes.Key = key;
					aes.Mode = CipherMode.ECB;
					aes.Padding = PaddingMode.None;
					using (ICryptoTransform encryptor = aes.CreateEncryptor())
					{
						byte[] bytes = data.ToArray();
						return encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
					}
				}
			}
			catch (CryptographicException ex)
			{
				throw new InvalidDataException(StringTable.bf(), ex);
			}
		}
	}
}
