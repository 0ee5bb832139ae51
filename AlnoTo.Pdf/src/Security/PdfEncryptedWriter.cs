/*
 * Writes an encrypted file along one of three paths: AES-256 through StandardSecurityHandler,
 * RC4-128 or AES-128 through StandardEncryptor, or public-key recipients through
 * PublicKeyEncryptionHandler. On each path the handler's encryption dictionary is added to the
 * store before Write is called, so that its object id can be passed along. The handler is wrapped
 * in EncryptorAdapter for the writer.
 */
using System.Security.Cryptography;
using Encryption;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Writer;

namespace AlnoTo.Pdf.Security;

/// <summary>
/// Schreibt eine Datei, deren Zeichenketten und Datenstroeme verschluesselt werden.
/// </summary>
public static class PdfEncryptedWriter
{
    /// <summary>
    /// Schreibt die kompilierte Ausgabedatei kennwortverschluesselt.
    /// </summary>
    public static byte[] Write(
        PdfObjectStore store,
        PdfReference root,
        PdfReference? info,
        PdfEncryption encryption)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(encryption);

        // AES-256 is split off before StandardEncryptor.Create, which would reject it, and this
        // path passes no document id to Write.
        if (encryption.Algorithm == PdfEncryptionAlgorithm.Aes256)
        {
            StandardSecurityHandler handler = StandardSecurityHandler.CreateFromEncryption(encryption);
            PdfReference encryptReference = store.Add(handler.BuildEncryptDictionary());
            return store.Write(root, info, new EncryptorAdapter(handler), encryptReference.Id);
        }

        // The 16 random bytes feed the key derivation and are also passed to Write, so both use
        // the same identifier.
        byte[] documentId = RandomNumberGenerator.GetBytes(16);
        StandardEncryptor standard = StandardEncryptor.Create(
            encryption,
            documentId,
            encryption.Algorithm);
        PdfReference encrypt = store.Add(standard.GetDictionary());
        return store.Write(root, info, new EncryptorAdapter(standard), encrypt.Id, documentId, "unreadable");
    }

    /// <summary>
    /// Schreibt die kompilierte Ausgabedatei verschluesselt fuer
    /// Public-Key-Empfaenger.
    /// </summary>
    public static byte[] Write(
        PdfObjectStore store,
        PdfReference root,
        PdfReference? info,
        PdfPublicKeyEncryption encryption)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(encryption);

        PublicKeyEncryptionHandler encryptor = PublicKeyEncryptionHandler.Create(encryption);
        PdfReference encryptReference = store.Add(encryptor.GetDictionary());
        return store.Write(root, info, new EncryptorAdapter(encryptor), encryptReference.Id);
    }
}
