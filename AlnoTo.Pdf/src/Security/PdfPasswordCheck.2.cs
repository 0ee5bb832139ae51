namespace AlnoTo.Pdf.Security;

/// <summary>
/// Oeffentliche, stabile Passwort-Pruefung des Standard-Sicherheitshandlers.
/// </summary>
/// <remarks>
/// Liefert das Ergebnis der Benutzerpruefung in <see cref="StandardSecurityHandler"/> ohne Ausnahme
/// bei falschem Passwort.
/// </remarks>
public static class PdfPasswordCheck
{
	/// <summary>Das 32-Byte-Padding des Benutzerpasswortes (PDF-Standard, Algorithmus 3.2).</summary>
	public static ReadOnlySpan<byte> LegacyPadding => StandardSecurityCrypto.LegacyPadding;

	/// <summary>
	/// Prueft <paramref name="password"/> als Benutzerpasswort R2-R4 bzw. Benutzer-/Besitzerpasswort
	/// R5/R6 gegen einen Standard-Sicherheitshandler. Liefert <see langword="false"/> fuer eine
	/// zulaessig verschluesselte Datei ohne Treffer.
	/// </summary>
	public static bool IsPassword(Objects.PdfDictionary encrypt, ReadOnlySpan<byte> firstId, string password)
	{
		// The created handler is discarded. A wrong password yields false instead of an exception.
		return StandardSecurityHandler.TryCreate(encrypt, firstId, password, out _);
	}

	/// <summary>
	/// Berechnet die Benutzerpruefsumme auf Basis von <paramref name="fileKey"/> und
	/// <paramref name="firstId"/> nach PDF-Standard, Algorithmus 3.5. Dieselbe Prozedur wird
	/// intern von der Schreibroutine der Verschluesselung verwendet.
	/// </summary>
	public static byte[] ComputeUserEntryR3R4(byte[] fileKey, ReadOnlySpan<byte> firstId) =>
		StandardSecurityCrypto.ComputeUserEntryR3R4(fileKey, firstId);
}
