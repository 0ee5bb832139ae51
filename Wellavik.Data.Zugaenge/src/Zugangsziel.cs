using System.Net.Security;

namespace Wellavik.Data.Zugaenge;

/// <summary>
/// Die Angaben, mit denen ein Zugang eine Verbindung aufbaut.
/// </summary>
/// <param name="Adresse">
/// Der Rechnername oder die IP-Adresse, zu der die Verbindung aufgebaut wird.
/// </param>
/// <param name="Port">Der Anschluss, unter dem der Dienst erwartet wird: 1 bis 65535.</param>
/// <param name="Tls">
/// Ob die Verbindung verschlüsselt wird. <see langword="null"/>, also die Voreinstellung, lässt
/// es vom Zugang abhängen.
/// </param>
/// <param name="ZertifikatVertrauen">
/// Ob ein nicht überprüfbares Zertifikat hingenommen wird — zum Beispiel ein selbst unterzeichnetes
/// in der Entwicklung. Üblich aus.
/// </param>
/// <param name="Pruefname">
/// Der Name, unter dem das Zertifikat von <see cref="Adresse"/> abweichen darf; üblich leer, das heißt: der
/// Rechnername wird gleichzeitig der Zertifikatname.
/// </param>
/// <param name="Benutzer">
/// Ein Datenbank-Benutzername, sofern der Zugang einen Benutzernamen kennt.
/// </param>
/// <param name="Kennwort">
/// Das Kennwort als reiner Text.
/// </param>
/// <param name="Datenbank">
/// Der anfängliche Datenbankkatalog, sofern der Zugang einen kennt. Ob sich der Zugang an diesen
/// Katalog bindet oder eine Datenbank je Anfrage mit ihm überschreibt, entscheidet der Zugang.
/// </param>
/// <param name="Organisation">
/// Der Name, unter dem der Zugang auftritt.
/// </param>
/// <param name="Zeitlimit">
/// Das Zeitlimit, nach dem der Versuch an diesem Zugang endet.
/// </param>
public sealed record Zugangsziel
{
    /// <inheritdoc cref="Zugangsziel" path="/param[@name='Adresse']"/>
    public required string Adresse { get; init; }

    /// <inheritdoc cref="Zugangsziel" path="/param[@name='Port']"/>
    public required int Port { get; init; }

    /// <inheritdoc cref="Zugangsziel" path="/param[@name='Tls']"/>
    public bool? Tls { get; init; }

    /// <inheritdoc cref="Zugangsziel" path="/param[@name='ZertifikatVertrauen']"/>
    public bool ZertifikatVertrauen { get; init; }

    /// <inheritdoc cref="Zugangsziel" path="/param[@name='Pruefname']"/>
    public string? Pruefname { get; init; }

    /// <inheritdoc cref="Zugangsziel" path="/param[@name='Benutzer']"/>
    public string? Benutzer { get; init; }

    /// <inheritdoc cref="Zugangsziel" path="/param[@name='Kennwort']"/>
    public string? Kennwort { get; init; }

    /// <inheritdoc cref="Zugangsziel" path="/param[@name='Datenbank']"/>
    public string? Datenbank { get; init; }

    /// <inheritdoc cref="Zugangsziel" path="/param[@name='Organisation']"/>
    public string Organisation { get; init; } = "melsano";

    /// <inheritdoc cref="Zugangsziel" path="/param[@name='Zeitlimit']"/>
    public TimeSpan Zeitlimit { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Prüft die Angaben, ohne eine Verbindung aufzubauen.</summary>
    internal void Pruefe()
    {
        // Only address, port and time limit are checked. TLS, certificate and login settings pass
        // as given. An address of only whitespace counts as missing, like null or empty.
        if (string.IsNullOrWhiteSpace(Adresse))
        {
            throw new ArgumentException("Die Adresse des Zugangs fehlt.", nameof(Adresse));
        }

        // Port 0 is refused, as is anything above 65535, the largest value a 16-bit TCP port can
        // hold.
        if (Port is < 1 or > 65_535)
        {
            throw new ArgumentException(
                $"Der Port {Port} liegt nicht zwischen 1 und 65535.",
                nameof(Port));
        }

        // Zero is refused along with negative spans, so TimeSpan.Zero cannot be used to mean no
        // limit. The default of 30 seconds passes.
        if (Zeitlimit <= TimeSpan.Zero)
        {
            throw new ArgumentException("Das Zeitlimit muss positiv sein.", nameof(Zeitlimit));
        }
    }

    /// <summary>Der Endpunkt in der Form, die andere Werkzeuge als Ziel erwarten.</summary>
    internal string Endpunkt =>
        (Adresse.Contains(':', StringComparison.Ordinal) ? "[" + Adresse + "]" : Adresse)
        + ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
