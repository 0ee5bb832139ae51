using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Pdf.Security;

/// <summary>
/// Erzeugt verschluesselte PDF-Bytes fuer neue Dateien.
/// </summary>
public static class PdfEncryptedWriter
{
	/// <summary>
	/// Schreibt eine neue symmetrisch verschluesselte Datei.
	/// </summary>
	/// <remarks>
	/// <paramref name="encryption"/>.<see cref="PdfEncryption.Algorithm"/> ist <see cref="PdfEncryptionAlgorithm.Aes256"/>
	/// (R6/AES-256) oder <see cref="PdfEncryptionAlgorithm.Rc4_128"/> bzw. <see cref="PdfEncryptionAlgorithm.Aes128"/>
	/// (R3/R4).
	/// </remarks>
	public static byte[] Write(PdfObjectStore store, PdfReference root, PdfReference? info,
		PdfEncryption encryption)
	{
		ArgumentNullException.ThrowIfNull(store);
		ArgumentNullException.ThrowIfNull(encryption);

		// AES-256 takes no document ID here. Any algorithm other than RC4-128 or AES-128 makes
		// LegacySecurityEncryptor.Create throw.
		if (encryption.Algorithm == PdfEncryptionAlgorithm.Aes256)
		{
			var handler = StandardSecurityEncryptor.Create(encryption);
			// The Encrypt dictionary must be in the store before Write runs. Its ID is passed to
			// Write along with the encryptor.
			PdfReference encryptReference = store.Add(handler.BuildEncryptDictionary());
			return store.Write(root, info, new EncryptorAdapter(handler), encryptReference.Id);
		}

		// The R3/R4 file key and U entry depend on this ID, so the same bytes go to Write as the
		// first document ID.
		var firstId = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
		var legacyHandler = LegacySecurityEncryptor.Create(encryption, firstId, encryption.Algorithm);
		PdfReference encryptRef = store.Add(legacyHandler.BuildEncryptDictionary());
		return store.Write(root, info, new EncryptorAdapter(legacyHandler), encryptRef.Id,
			documentId: firstId, headerVersion: "1.7");
	}

	/// <summary>Schreibt eine neue public-key-verschluesselte Datei (<c>/V 5 /SubFilter /adbe.pkcs7.s5</c>).</summary>
	public static byte[] Write(PdfObjectStore store, PdfReference root, PdfReference? info,
		PdfPublicKeyEncryption encryption)
	{
		ArgumentNullException.ThrowIfNull(store);
		ArgumentNullException.ThrowIfNull(encryption);

		var handler = PubSecEncryptor.Create(encryption);
		PdfReference encryptReference = store.Add(handler.BuildEncryptDictionary());
		return store.Write(root, info, new EncryptorAdapter(handler), encryptReference.Id);
	}
}
