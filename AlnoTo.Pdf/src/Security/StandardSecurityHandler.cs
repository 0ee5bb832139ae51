namespace AlnoTo.Pdf.Security;

using AlnoTo.Krypto.Alt;
using AlnoTo.Pdf.Objects;
using System;
using System.Security.Cryptography;

/// <summary>Entschluesselt Streams und Zeichenfolgen nach dem Standard-Sicherheitshandler (ISO 32000 Abschnitte 7.6.2-7.6.5).</summary>
internal sealed class StandardSecurityHandler : ISecurityDecryptor
{
	private readonly byte[] _fileKey;
	private readonly CryptMethod _streamMethod;
	private readonly CryptMethod _stringMethod;

	/// <param name="fileKey">Der aus dem Kennwort gewonnene Dateischluessel.</param>
	/// <param name="streamMethod">Das Verfahren der Streams nach /StmF.</param>
	/// <param name="stringMethod">Das Verfahren der Zeichenfolgen nach /StrF.</param>
	private StandardSecurityHandler(byte[] fileKey, CryptMethod streamMethod, CryptMethod stringMethod)
	{
		_fileKey = fileKey;
		_streamMethod = streamMethod;
		_stringMethod = stringMethod;
	}

	/// <summary>Versucht eine Entschluesselung nach dem Standard-Handler aufzubauen.</summary>
	/// <param name="encrypt">Das Woerterbuch des Schluessels /Encrypt.</param>
	/// <param name="firstId">Das erste Element der Dateikennung /ID.</param>
	/// <param name="password">Das Kennwort (leer im Normalfall).</param>
	/// <param name="handler">Das Ergebnis des Versuchs.</param>
	/// <returns><see langword="true"/>, wenn sich die Datei entschluesseln und der Inhalt lesen laesst.</returns>
	internal static bool TryCreate(PdfDictionary encrypt, ReadOnlySpan<byte> firstId, string password, out StandardSecurityHandler? handler)
	{
		handler = null;
		if (!(encrypt["Filter"] is PdfName filter && filter.Value == "Standard"))
			return false;

		int version = GetInt(encrypt, "V", 0);
		int revision = GetInt(encrypt, "R", 0);
		// Only revisions 2 to 6 are accepted; any other /R, or a missing one (read as 0), means
		// the file is not opened.
		if (revision is < 2 or > 6)
			return false;

		PdfString? o = encrypt["O"] as PdfString ?? null;
		// Both /O and /U are required for every revision, since both the user and the owner checks
		// read them.
		PdfString? u = encrypt["U"] as PdfString ?? null; if (ReferenceEquals(null, u) || ReferenceEquals(null, o)) return false;

		byte[] fileKey = [];
		if (revision >= 5)
		{
			PdfString? ue = encrypt["UE"] as PdfString ?? null;
			// /U must hold at least 48 bytes: a 32-byte hash, then an 8-byte validation salt at
			// offset 32 and an 8-byte key salt at offset 40.
			bool accepted = ue is not null && u.Bytes.Length >= 48 && ue.Bytes.Length >= 32 && TryComputeFileKeyAes256(password, u.Bytes.Span, ue.Bytes.Span, revision, out fileKey);
			// Scheitert der Benutzerpfad, wird das Kennwort als Eigentuemerkennwort ueber /OE geprueft.
			if (!accepted && !(encrypt["OE"] is PdfString oe && o.Bytes.Length >= 48 && oe.Bytes.Length >= 32 && u.Bytes.Length >= 48 && TryComputeFileKeyAes256Owner(password, o.Bytes.Span, oe.Bytes.Span, u.Bytes.Span, revision, out fileKey)))
				return false;
		}
		else
		{
			int permissions = GetInt(encrypt, "P", 0);
			// /Length is given in bits, so 128 gives 16 key bytes and the default 40 gives 5. R2
			// always uses 5 bytes.
			int keyBytes = revision == 2 ? 5 : GetInt(encrypt, "Length", 40) / 8;
			if (keyBytes is < 5 or > 16 || o.Bytes.Length < 32 || u.Bytes.Length < 16)
				return false;
			// Metadata counts as encrypted unless /EncryptMetadata is present as a boolean false.
			bool metadataEncrypted = encrypt["EncryptMetadata"] is not PdfBoolean metadata || metadata.Value;

			// Erst Nutzer-Pruefung und Nutzer-Schluessel; erst wenn das scheitert, der Eigentuemerpfad. (ISO 32000 Algorithmus 2/7)
			fileKey = StandardSecurityCrypto.ComputeFileKey(password, o.Bytes.Span, permissions, firstId, revision, keyBytes, metadataEncrypted);
			var candidate = fileKey;
			if (!AuthenticateUser(candidate, u.Bytes.Span, firstId, revision))
			{
				// The owner path uses the password to recover the padded user password from /O,
				// then derives the file key from it and runs the same user check.
				ReadOnlySpan<byte> ownerKey = StandardSecurityCrypto.ComputeOwnerRc4Key(password, revision, keyBytes);
				ReadOnlySpan<byte> paddedUser = StandardSecurityCrypto.RecoverPaddedUserPassword(ownerKey, o.Bytes.Span, revision);
				fileKey = StandardSecurityCrypto.ComputeFileKeyFromPadded(paddedUser, o.Bytes.Span, permissions, firstId, revision, keyBytes, metadataEncrypted);
				var candidate2 = fileKey;
				if (!AuthenticateUser(candidate2, u.Bytes.Span, firstId, revision))
					return false;
			}
		}

		// Methods are resolved only after a password was accepted. An unknown filter still makes
		// the whole attempt fail.
		if (!TryResolveMethods(encrypt, version, out var streamMethod, out var stringMethod))
			return false;
		// AESV3 is accepted only with R5 or R6, and RC4 or AESV2 only with R4 or lower.
		if (!MethodMatchesRevision(revision, streamMethod) || !MethodMatchesRevision(revision, stringMethod))
			return false;

		handler = new(fileKey, streamMethod, stringMethod);
		return true;
	}

	/// <inheritdoc/>
	public byte[] Decrypt(ReadOnlySpan<byte> data, int objectNumber, int generation, bool isString)
	{
		var method = isString ? _stringMethod : _streamMethod;
		if (method == CryptMethod.Identity)
			return data.ToArray();
		// AESV3 uses the file key directly, with no key per object.
		if (method == CryptMethod.AesV3)
			return StandardSecurityCrypto.DecryptAesCbc(_fileKey, data);

		// RC4 and AESV2 derive a separate key for each object from its number and generation.
		byte[] objectKey = StandardSecurityCrypto.ComputeObjectKey(_fileKey, objectNumber, generation, method == CryptMethod.AesV2);
		return method == CryptMethod.AesV2
			? StandardSecurityCrypto.DecryptAesCbc(objectKey, data)
			: Rc4.Wandle(objectKey, data);
	}

	/// <summary>Prueft, ob der errechnete Dateischluessel den hinterlegten Nutzer-Pruefwert haelt (Algorithmen 3.3/3.4/3.5).</summary>
	private static bool AuthenticateUser(byte[] fileKey, ReadOnlySpan<byte> u, ReadOnlySpan<byte> firstId, int r)
	{
		// Bei R2 ist /U der 32-Byte-Pruefwert: RC4 mit dem Schluessel verschluesselt das Paddingfeld.
		// Ab R3 zaehlen nur die ersten 16 Bytes des errechneten Eintrags gegen /U.
		return r == 2
			? u.SequenceEqual(Rc4.Wandle(fileKey, StandardSecurityCrypto.LegacyPadding))
			: u[..16].SequenceEqual(StandardSecurityCrypto.ComputeUserEntryR3R4(fileKey, firstId).AsSpan(0, 16));
	}

	/// <summary>Sucht fuer Streams und Zeichenfolgen das Verfahren heraus.</summary>
	private static bool TryResolveMethods(PdfDictionary encrypt, int v, out CryptMethod stream, out CryptMethod text)
	{
		stream = CryptMethod.Rc4;
		text = CryptMethod.Rc4;
		// Below V4, /CF, /StmF and /StrF are not read at all.
		if (v < 4)
			return true; // Bis V3 gilt RC4 fuer alles.

		var filters = encrypt["CF"] as PdfDictionary ?? null;
		return TryMethodFor(filters, NameOf(encrypt["StmF"]), out stream) && TryMethodFor(filters, NameOf(encrypt["StrF"]), out text);
	}

	/// <summary>Liefert den Namen einer Verfahrenseintragung, Identity, wenn der Schluessel fehlt.</summary>
	private static string NameOf(PdfObject? value) => value is PdfName name ? name.Value : "Identity";

	/// <summary>Prueft, ob ein Verfahren zur Revision des Handlers passt.</summary>
	private static bool MethodMatchesRevision(int r, CryptMethod method) => method switch
	{
		CryptMethod.Identity => true,
		CryptMethod.AesV3 => r >= 5,
		CryptMethod.Rc4 or CryptMethod.AesV2 => r <= 4,
		_ => false
	};

	/// <summary>Ordnet einen Verfahrensnamen aus einer /CF-Eintragung dem Verfahren zu.</summary>
	/// <returns><see langword="true"/>, wenn der Verfahrensname bekannt ist.</returns>
	private static bool TryMethodFor(PdfDictionary? cf, string filterName, out CryptMethod method)
	{
		method = CryptMethod.Identity;
		if (string.Equals(filterName, "Identity", StringComparison.Ordinal))
			return true;

		// A filter that is not in /CF, or has no /CFM, makes resolution fail.
		if (cf?[filterName] is not PdfDictionary filter || filter["CFM"] is not PdfName cfm)
			return false;

		method = cfm.Value switch
		{
			"V2" => CryptMethod.Rc4,
			"AESV2" => CryptMethod.AesV2,
			"AESV3" => CryptMethod.AesV3,
			_ => CryptMethod.Identity
		};
		// Unknown /CFM names were mapped to Identity above, but this returns false for them, so
		// they are rejected.
		return cfm.Value is "V2" or "AESV2" or "AESV3" or "Identity";
	}

	/// <summary>Errechnet den Dateischluessel nach dem Algorithmus 2.A (AES-256) aus dem Benutzerkennwort.</summary>
	/// <returns><see langword="true"/>, wenn Pruefwert und entschluesselter Dateischluessel stimmen.</returns>
	private static bool TryComputeFileKeyAes256(string password, ReadOnlySpan<byte> u, ReadOnlySpan<byte> ue, int r, out byte[] fileKey)
	{
		// On the browser this throws instead of returning false, so the exception leaves
		// TryCreate.
		if (OperatingSystem.IsBrowser())
			throw new PlatformNotSupportedException("AES ist im Browser nicht verfuegbar (die BCL hat es dort nicht); AES-verschluesselte PDFs lassen sich dort nicht oeffnen oder schreiben.");

		fileKey = [];
		var passwordBytes = StandardSecurityCrypto.PasswordBytes(password);
		ReadOnlySpan<byte> validationSalt = u.Slice(32, 8), intermediateSalt = u.Slice(40, 8);
		if (!StandardSecurityCrypto.HashAes256(passwordBytes, validationSalt, r).SequenceEqual(u[..32]))
			return false;
		byte[] intermediateKey = StandardSecurityCrypto.HashAes256(passwordBytes, intermediateSalt, r);

		// Der Zwischenschluessel entschluesselt /UE mit AES-256 (CBC, Null-IV, ohne Padding).
		try
		{
			using var aes = Aes.Create();
			aes.Key = intermediateKey;
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.None;
			aes.IV = new byte[16];
			using var decryptor = aes.CreateDecryptor();
			// 32 bytes with no padding give exactly two AES blocks, and so a 32-byte file key.
			fileKey = decryptor.TransformFinalBlock(ue[..32].ToArray(), 0, 32);
			return true;
		}
		catch (CryptographicException)
		{
			return false;
		}
	}

	/// <summary>Errechnet den Dateischluessel nach dem Algorithmus 2.A (AES-256, Eigentuemerpfad) und prueft den Eigentuemer-Pruefwert.</summary>
	private static bool TryComputeFileKeyAes256Owner(string password, ReadOnlySpan<byte> o, ReadOnlySpan<byte> oe, ReadOnlySpan<byte> u, int r, out byte[] fileKey)
	{
		if (OperatingSystem.IsBrowser())
			throw new PlatformNotSupportedException("AES ist im Browser nicht verfuegbar (die BCL hat es dort nicht); AES-verschluesselte PDFs lassen sich dort nicht oeffnen oder schreiben.");

		fileKey = [];
		// Der Hash zieht die 48 Bytes von /U mit heran (ISO 32000 Algorithmen 2.A/2.B).
		ReadOnlySpan<byte> uStapel = u[..48];
		var passwordBytes = StandardSecurityCrypto.PasswordBytes(password);
		ReadOnlySpan<byte> validationSalt = o.Slice(32, 8), intermediateSalt = o.Slice(40, 8);
		if (!StandardSecurityCrypto.HashAes256(passwordBytes, validationSalt, r, uStapel).SequenceEqual(o[..32]))
			return false;
		byte[] intermediateKey = StandardSecurityCrypto.HashAes256(passwordBytes, intermediateSalt, r, uStapel);
		try
		{
			// Der Zwischenschluessel entschluesselt /OE mit AES-256 (CBC, Null-IV, ohne Padding).
			using var aes = Aes.Create();
			aes.Key = intermediateKey;
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.None;
			aes.IV = new byte[16];
			using var decryptor = aes.CreateDecryptor();
			fileKey = decryptor.TransformFinalBlock(oe[..32].ToArray(), 0, 32);
			return true;
		}
		catch (CryptographicException)
		{
			return false;
		}
	}

	/// <summary>Liest eine ganze Zahl aus einem Wörterbuch, der Ersatzwert, wenn der Schlüssel fehlt oder von falscher Art ist.</summary>
	private static int GetInt(PdfDictionary dictionary, string key, int fallback) => dictionary[key] is PdfInteger value ? (int)value.Value : fallback;
}
