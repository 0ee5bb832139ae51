using Encryption;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Security;

/// <summary>
/// Prüfung eines Kennworts gegen das Verschlüsselungswörterbuch des
/// Standard-Sicherheitshandlers.
/// </summary>
public static class PdfPasswordCheck
{
    /// <summary>
    /// Auffüllsequenz für Kennwörter der älteren Revisionen.
    /// </summary>
    public static ReadOnlySpan<byte> LegacyPadding => KeyDerivation.DefaultPadding();

    /// <summary>
    /// Prüft, ob das Kennwort zum Öffnen der Datei mit diesem
    /// Verschlüsselungswörterbuch passt.
    /// </summary>
    public static bool IsPassword(PdfDictionary encrypt, ReadOnlySpan<byte> firstId, string password)
        => StandardSecurityHandler2.TryCreate(encrypt, firstId, password, out _);

    /// <summary>
    /// Wert /U für Standard-Sicherheitsverfahren R3/R4.
    /// </summary>
    public static byte[] ComputeUserEntryR3R4(byte[] fileKey, ReadOnlySpan<byte> firstId)
        => KeyDerivation.ComputeRc4Key(fileKey, firstId);
}
