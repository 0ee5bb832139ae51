using System;

namespace AlnoTo.Pdf.Writer
{
    /// <summary>
    /// Object number and generation are passed because RC4 and AESV2 derive a per-object key from
    /// them. Strings and streams have separate entry points because each may use its own crypt
    /// filter.
    /// </summary>
    public interface IPdfEncryptor
    {
        /// <summary>
        /// Encrypts a string object's bytes for the object identified by
        /// <paramref name="objectNumber"/> and <paramref name="generation"/> (PDF 32000-1:2008, 7.3.4).
        /// </summary>
        byte[] EncryptString(ReadOnlySpan<byte> data, int objectNumber, int generation);

        /// <summary>
        /// Encrypts a stream object's data for the object identified by
        /// <paramref name="objectNumber"/> and <paramref name="generation"/> (PDF 32000-1:2008, 7.4.1.4).
        /// </summary>
        byte[] EncryptStream(ReadOnlySpan<byte> data, int objectNumber, int generation);
    }
}
