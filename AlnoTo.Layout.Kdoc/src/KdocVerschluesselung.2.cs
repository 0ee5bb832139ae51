namespace AlnoTo.Layout.Kdoc;

/// <summary>Die Grenze zu einem anzumeldenden Verschlüsselungsdienst.</summary>
public abstract class KdocVerschluesselung
	{
	/// <summary>
	/// Shared process-wide; null until Melde runs.
	/// </summary>
	private static KdocVerschluesselung? angemeldet;

	/// <summary>Meldet die Verschlüsselung für Behälter an, die Geheimnisse führen.</summary>
	/// <param name="verschluesselung">Der anzumeldende Verwahrer.</param>
	public static void Melde(KdocVerschluesselung verschluesselung)
		{
		// Rejecting null keeps a registration from clearing the service, which would make
		// Benoetigt throw NotSupportedException later.
		ArgumentNullException.ThrowIfNull(verschluesselung);
		// Volatile.Write pairs with the Volatile.Read in Benoetigt so other threads see the
		// registration; a later call replaces the earlier service.
		Volatile.Write(ref angemeldet, verschluesselung);
		}

	/// <summary>Liefert den angemeldeten Verwahrer; ohne Anmeldung endet der Vorgang erst bei Gebrauch.</summary>
	/// <returns>Der angemeldete Verwahrer.</returns>
	/// <exception cref="NotSupportedException">Es ist keine Verschlüsselung angemeldet.</exception>
	public static KdocVerschluesselung Benoetigt() => Volatile.Read(ref angemeldet)
		?? throw new NotSupportedException("Für verschlüsselte .kdocx-Behälter ist keine Verschlüsselung angemeldet.");

	/// <summary>Verschlüsselt die bereitgestellten Teile zu einem Behälter.</summary>
	/// <param name="teile">Die einzuschließenden Teile.</param>
	/// <param name="passwort">Das Behälterkennwort.</param>
	/// <returns>Der verschlüsselte Behälter.</returns>
	public abstract byte[] Verschluessele(KdocParts teile, string passwort);

	/// <summary>Öffnet einen verschlüsselten Behälter.</summary>
	/// <param name="behaelter">Der verschlüsselte Behälter.</param>
	/// <param name="passwort">Das Behälterkennwort.</param>
	/// <returns>Die eingeschlossenen Teile.</returns>
	public abstract KdocParts Entschluessele(ReadOnlySpan<byte> behaelter, string passwort);
	}
