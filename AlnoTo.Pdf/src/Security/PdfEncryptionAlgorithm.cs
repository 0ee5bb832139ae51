using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Security
{
    /// <summary>Requested algorithm; <see cref="Rc4_128"/> is legacy.</summary>
    public enum PdfEncryptionAlgorithm
    {
        /// <summary>
        /// Rc4_128 remains only for legacy readers; the AES members are the current choices.
        /// </summary>
        Aes256,
        Aes128,
        Rc4_128
    }
}
