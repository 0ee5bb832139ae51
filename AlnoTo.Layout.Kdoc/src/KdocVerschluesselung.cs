using System;
using System.Threading;

namespace AlnoTo.Layout.Kdoc;

/// <summary>
/// Port, über das die Verschlüsselung der Slots eines <c>.kdoc</c>-Behälters
/// angesprochen wird. Die konkrete Implementierung wird per <see cref="Melde"/>
/// registriert und über <see cref="Benoetigt"/> abgerufen.
/// </summary>
public abstract class KdocVerschluesselung
{
    /// <summary>
    /// Registrierte Implementierung; fehlt sie, wirft <see cref="Benoetigt"/>
    /// eine <see cref="NotSupportedException"/>.
    /// </summary>
    private static KdocVerschluesselung? _instanz;

    /// <summary>
    /// Verschlüsselt die Slots eines Laufs.
    /// </summary>
    /// <param name="teile">Slot-Inhalt eines <c>.kdoc</c>-Laufs.</param>
    /// <param name="passwort">Datei-Passwort.</param>
    /// <returns>Die verschlüsselten Bytes.</returns>
    public abstract byte[] Verschluessele(KdocParts teile, string passwort);

    /// <summary>
    /// Gegenstück zu <see cref="Verschluessele"/>: entschlüsselt einen Behälter und
    /// liefert den Slot-Inhalt zurück.
    /// </summary>
    /// <param name="behaelter">verschlüsselter Behälter.</param>
    /// <param name="passwort">Datei-Passwort.</param>
    /// <returns>Der entschlüsselte Slot-Inhalt.</returns>
    public abstract KdocParts Entschluessele(ReadOnlySpan<byte> behaelter,
        string passwort);

    /// <summary>
    /// Registriert die konkrete Implementierung.
    /// </summary>
    /// <param name="verschluesselung">konkrete Implementierung.</param>
    public static void Melde(KdocVerschluesselung verschluesselung)
    {
        ArgumentNullException.ThrowIfNull(verschluesselung);
        // Rejects null so that a missing instance in Benoetigt can only mean nothing was ever
        // registered; otherwise a null registration would clear an existing one and surface later
        // as the misleading NotSupportedException.
        Volatile.Write(ref _instanz, verschluesselung);
    }

    /// <summary>
    /// Liefert die registrierte Implementierung. Fehlt sie, wird eine
    /// <see cref="NotSupportedException"/> ausgelöst.
    /// </summary>
    public static KdocVerschluesselung Benoetigt()
        => Volatile.Read(ref _instanz)
            ?? throw new NotSupportedException("""
            Der Schlüsselprozessor 'KdocBehaelterCrypt' aus 'Kdoc Crypt' fehlt. Melde
            ihn in der Composition-Root mit 'Melde(verschluesselung.KdocVerschluesselung-
            forContext())' oder bette das deckelgepfadierte 'KdocBehaelterCrypt-
            PasswortErzwungen.cs' im Graph ein.
            """);
}
