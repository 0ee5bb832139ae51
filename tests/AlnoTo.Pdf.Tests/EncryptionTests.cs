/*
 * Writes the one-page document from PdfTestFiles through PdfEncryptedWriter, first with each
 * password algorithm and then with a public-key recipient, and loads it back with
 * PdfDocument.Load. The tests check that the page text is not visible in the raw output. They also
 * check that the right password or certificate opens the file, and that a wrong one yields
 * PasswordRequired.
 */
using System.Text;
using AlnoTo.Pdf.Objects;
using AlnoTo.Pdf.Security;
using AlnoTo.Pdf.Structure;
using static AlnoTo.Pdf.Tests.PdfTestFiles;

namespace AlnoTo.Pdf.Tests;

public class EncryptionTests
{
    [Theory]
    [InlineData(PdfEncryptionAlgorithm.Aes256)]
    [InlineData(PdfEncryptionAlgorithm.Aes128)]
    [InlineData(PdfEncryptionAlgorithm.Rc4_128)]
    public void Encrypted_write_opens_with_user_and_owner_password_only(PdfEncryptionAlgorithm algorithm)
    {
        var (store, root, info) = OnePage("Geheimer Text");
        var encryption = new PdfEncryption { Algorithm = algorithm, UserPassword = "u", OwnerPassword = "o" };

        var pdf = PdfEncryptedWriter.Write(store, root, info, encryption);

        // "Geheimer" is part of the page text, so its absence from the Latin-1 view shows the
        // content stream is not stored as plain bytes.
        Assert.DoesNotContain("Geheimer", Encoding.Latin1.GetString(pdf));
        var doc = LoadOk(pdf, "u");
        Assert.Equal("Geheimer Text", FirstPageText(doc));
        // The Info title is a string object, so reading "Titel" back checks that strings are
        // decrypted as well as streams.
        var title = doc.Resolver.Resolve<PdfDictionary>(doc.Trailer["Info"]!)!["Title"] as PdfString;
        Assert.Equal("Titel", Encoding.ASCII.GetString(title!.Bytes.Span));
        Assert.Equal("Geheimer Text", FirstPageText(LoadOk(pdf, "o")));
        // A wrong password is reported through the load status, not through an exception.
        Assert.Equal(PdfLoadStatus.PasswordRequired, PdfDocument.Load(pdf, new PdfLoadOptions { Password = "x" }).Status);
    }

    [Fact]
    public void Encrypted_write_keeps_the_generation_of_an_object_added_with_its_id()
    {
        var (store, root, _) = OnePage("Text");
        // The object is stored under generation 1 and later looked up as (9, 1), so the writer has
        // to keep that generation in the cross-reference and in the RC4 object key, which the PDF
        // standard derives from object number and generation.
        store.AddWithId(new PdfObjectId(9, 1), new PdfDictionary { ["Title"] = new PdfString(Encoding.ASCII.GetBytes("Neu")) });

        var pdf = PdfEncryptedWriter.Write(store, root, new PdfReference(9, 1),
            new PdfEncryption { Algorithm = PdfEncryptionAlgorithm.Rc4_128, UserPassword = "u", OwnerPassword = "o" });

        var title = LoadOk(pdf, "u").Resolver.Resolve<PdfDictionary>(new PdfReference(9, 1))!["Title"] as PdfString;
        Assert.Equal("Neu", Encoding.ASCII.GetString(title!.Bytes.Span));
    }

    [Fact]
    public void Empty_user_password_opens_without_a_password()
    {
        var (store, root, info) = OnePage("Offen");
        // No UserPassword is set, and LoadOk passes a null password yet still expects Success.
        var pdf = PdfEncryptedWriter.Write(store, root, info, new PdfEncryption { Algorithm = PdfEncryptionAlgorithm.Aes256, OwnerPassword = "o" });

        Assert.Equal("Offen", FirstPageText(LoadOk(pdf)));
    }
}

public class PublicKeyEncryptionTests
{
    /// <summary>
    /// Creates a self-signed 2048-bit RSA certificate valid from one day back to one day ahead; the
    /// returned certificate carries its private key, which loading needs.
    /// </summary>
    private static System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate(string name)
    {
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest(
            "CN=" + name, rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    [Fact]
    public void Public_key_encrypted_write_opens_only_with_a_recipient_key()
    {
        var recipient = Certificate("Empfaenger");
        var (store, root, info) = OnePage("Nur fuer Empfaenger");

        var pdf = PdfEncryptedWriter.Write(store, root, info, new PdfPublicKeyEncryption { Recipients = [recipient] });

        var doc = PdfDocument.Load(pdf, new PdfLoadOptions { RecipientCertificate = recipient }).Document;
        Assert.Equal("Nur fuer Empfaenger", FirstPageText(doc!));
        // A certificate for another key pair gives the same PasswordRequired status as a wrong
        // password.
        var other = PdfDocument.Load(pdf, new PdfLoadOptions { RecipientCertificate = Certificate("Andere") });
        Assert.Equal(PdfLoadStatus.PasswordRequired, other.Status);
    }
}
