/*
 * Declares document permission flags, the internal crypt methods, and the decryption and
 * encryption contracts. Both contracts are keyed by object number and generation, and the
 * encryptor also builds the /Encrypt dictionary.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using AlnoTo.Kompression;
using AlnoTo.Krypto;
using AlnoTo.Krypto.Alt;
using AlnoTo.Pdf.Objects;
using CSPRNG = System.Security.Cryptography.RandomNumberGenerator;

namespace AlnoTo.Pdf.Security
{
    [Flags]
    public enum PdfPermissions
    {
        None = 0,
        /// <summary>
        /// Each value is the zero-based position of a /P permission bit, so Print (1 &lt;&lt; 2) is
        /// bit 3 in the standard's one-based numbering.
        /// </summary>
        Print = 1 << 2,
        Modify = 1 << 3,
        Copy = 1 << 4,
        Annotate = 1 << 5,
        FillForms = 1 << 8,
        ExtractForAccessibility = 1 << 9,
        Assemble = 1 << 10,
        HighQualityPrint = 1 << 11,
        All = Print | Modify | Copy | Annotate | FillForms | ExtractForAccessibility | Assemble | HighQualityPrint
    }

    internal enum CryptMethod
    {
        Identity,
        Rc4,
        AesV2,
        AesV3
    }

    internal interface ISecurityDecryptor
    {
        /// <summary>
        /// isString tells string data apart from stream data for the same object.
        /// </summary>
        byte[] Decrypt(ReadOnlySpan<byte> data, int objectNumber, int generation, bool isString);
    }

    internal interface ISecurityEncryptor
    {
        byte[] EncryptString(ReadOnlySpan<byte> data, int objectNumber, int generation);
        byte[] EncryptStream(ReadOnlySpan<byte> data, int objectNumber, int generation);
        PdfDictionary BuildEncryptDictionary();
    }
}
