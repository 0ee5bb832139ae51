/*
 * Builds the standard security handler state for new RC4-128 or AES-128 documents and encrypts
 * each string and stream with a key derived per object. Create computes four values in order: the
 * permission value, then /O from the owner and user passwords, then the 16-byte file key from the
 * user password and /O, then /U from that file key. Each step needs the result of the one before.
 * The resulting instance fills the /Encrypt dictionary through BuildEncryptDictionary, and
 * EncryptString and EncryptStream both go through the single Encrypt path.
 */
using AlnoTo.Krypto.Alt;

using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Pdf.Security;

/// <summary>
/// Standard-Sicherheitshandler ab R3/AES fuer das Schreiben neuer verschluesselter Dokumente.
/// </summary>
/// <remarks>
/// RC4-128 (R3/V2) oder AES-128 (R4/V4) mit einem 128-Bit-Dateischluessel.
/// </remarks>
internal sealed class LegacySecurityEncryptor : ISecurityEncryptor
{
	/// <summary>
	/// File key size in bytes. It is written as /Length 128 (16 * 8 bits) in the main dictionary
	/// but as 16 inside the AES crypt filter.
	/// </summary>
	private const int KeyLength = 16;

	private readonly PdfEncryptionAlgorithm _algorithm;
	private readonly bool _aes;
	private readonly int _revision;
	private readonly int _version;
	private readonly int _permissionValue;
	private readonly byte[] _fileKey;
	private readonly byte[] _o;
	private readonly byte[] _u;

	private LegacySecurityEncryptor(PdfEncryptionAlgorithm algorithm, int revision, int version,
		int permissionValue, byte[] fileKey, byte[] o, byte[] u)
	{
		_algorithm = algorithm;
		// Computed once so that Encrypt and BuildEncryptDictionary only test a flag; Rc4_128 takes
		// the RC4 path.
		_aes = algorithm == PdfEncryptionAlgorithm.Aes128;
		_revision = revision;
		_version = version;
		_permissionValue = permissionValue;
		_fileKey = fileKey;
		_o = o;
		_u = u;
	}

	/// <summary>
	/// Erstellt einen Sicherheitshandler fuer neue Dokumente. <paramref name="algorithm"/> muss
	/// <see cref="PdfEncryptionAlgorithm.Rc4_128"/> oder <see cref="PdfEncryptionAlgorithm.Aes128"/> sein.
	/// </summary>
	internal static LegacySecurityEncryptor Create(PdfEncryption options, ReadOnlySpan<byte> documentId,
		PdfEncryptionAlgorithm algorithm)
	{
		ArgumentNullException.ThrowIfNull(options);

		(int revision, int version) = algorithm switch
		{
			PdfEncryptionAlgorithm.Aes128 => (R: 4, V: 4),
			PdfEncryptionAlgorithm.Rc4_128 => (R: 3, V: 2),
			_ => throw new ArgumentException($"{nameof(LegacySecurityEncryptor)} unterstuetzt nur RC4-128 und AES-128, nicht {algorithm}.", nameof(algorithm)),
		};

		int permissionValue = StandardSecurityCrypto.ComputePermissionValue(options.Permissions);
		string userPassword = options.UserPassword;
		// A null owner password falls back to the user password, so /O is always derived. /O must
		// exist before the file key because ComputeFileKey takes it as input.
		byte[] o = ComputeOwnerEntry(options.OwnerPassword ?? options.UserPassword, userPassword, revision);
		// Metadata is passed as encrypted, which matches the /EncryptMetadata true written for
		// AES.
		byte[] fileKey = StandardSecurityCrypto.ComputeFileKey(userPassword, o, permissionValue, documentId, revision, KeyLength, encryptMetadata: true);
		byte[] u = ComputeUserEntry(fileKey, documentId);

		return new LegacySecurityEncryptor(algorithm, revision, version, permissionValue, fileKey, o, u);
	}

	public PdfDictionary BuildEncryptDictionary()
	{
		var dictionary = new PdfDictionary
		{
			["Filter"] = new PdfName("Standard"),
			["V"] = new PdfInteger(_version),
			["R"] = new PdfInteger(_revision),
			["Length"] = new PdfInteger(KeyLength * 8),
			["P"] = new PdfInteger(_permissionValue),
			["O"] = new PdfString(_o, isHex: false),
			["U"] = new PdfString(_u, isHex: false),
		};

		// Only the AES variant gets a crypt filter: StdCF with AESV2 is named for both streams and
		// strings, while the RC4 variant relies on V 2 without /CF.
		if (_aes)
		{
			var stdCf = new PdfDictionary
			{
				["CFM"] = new PdfName("AESV2"),
				["AuthEvent"] = new PdfName("DocOpen"),
				["Length"] = new PdfInteger(KeyLength),
			};
			dictionary["CF"] = new PdfDictionary { ["StdCF"] = stdCf };
			dictionary["StmF"] = new PdfName("StdCF");
			dictionary["StrF"] = new PdfName("StdCF");
			dictionary["EncryptMetadata"] = PdfBoolean.True;
		}

		return dictionary;
	}

	public byte[] EncryptString(ReadOnlySpan<byte> data, int objectNumber, int generation) =>
		Encrypt(data, objectNumber, generation);

	public byte[] EncryptStream(ReadOnlySpan<byte> data, int objectNumber, int generation) =>
		Encrypt(data, objectNumber, generation);

	private byte[] Encrypt(ReadOnlySpan<byte> data, int objectNumber, int generation)
	{
		// The key depends on the object and generation number, so each object is encrypted under
		// its own key; _aes is passed on to ComputeObjectKey.
		byte[] objectKey = StandardSecurityCrypto.ComputeObjectKey(_fileKey, objectNumber, generation, _aes);
		if (!_aes)
		{
			return Rc4.Wandle(objectKey, data);
		}

		// A fresh random 16-byte IV is drawn on every call, so the same plaintext gives different
		// output on each write. The IV is handed to the helper together with the data.
		byte[] iv = System.Security.Cryptography.RandomNumberGenerator.GetBytes(KeyLength);
		return StandardSecurityCrypto.EncryptAesCbcWithPrependedIv(objectKey, iv, data);
	}

	private static byte[] ComputeOwnerEntry(string ownerPassword, string userPassword, int revision)
	{
		byte[] ownerKey = StandardSecurityCrypto.ComputeOwnerRc4Key(ownerPassword, revision, KeyLength);
		Span<byte> paddedUser = stackalloc byte[32];
		StandardSecurityCrypto.PadPassword(userPassword, paddedUser);
		byte[] o = Rc4.Wandle(ownerKey, paddedUser);

		// Create only passes revision 3 or 4, so the 19 extra rounds always run. In round i every
		// owner key byte is XORed with i; for example, byte 0x10 becomes 0x13 in round 3.
		if (revision >= 3)
		{
			Span<byte> round = stackalloc byte[KeyLength];
			for (int i = 1; i <= 19; i++)
			{
				for (int k = 0; k < KeyLength; k++)
				{
					round[k] = (byte)(ownerKey[k] ^ i);
				}
				o = Rc4.Wandle(round, o);
			}
		}
		return o;
	}

	private static byte[] ComputeUserEntry(byte[] fileKey, ReadOnlySpan<byte> documentId)
	{
		byte[] hash = StandardSecurityCrypto.ComputeUserEntryR3R4(fileKey, documentId);
		// /U is fixed at 32 bytes, and any bytes beyond the hash length stay zero.
		byte[] u = new byte[32];
		hash.CopyTo(u, 0);
		return u;
	}
}
