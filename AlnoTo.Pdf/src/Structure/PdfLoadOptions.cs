using System.Security.Cryptography.X509Certificates;
using AlnoTo.Pdf.Filters;

namespace AlnoTo.Pdf.Structure;

/// <summary>
/// Optionen und Grenzen für das Laden eines PDF-Dokuments.
/// </summary>
public sealed class PdfLoadOptions
{
    /// <summary>
    /// Das Passwort für verschlüsselte Dokumente; <see langword="null"/> probiert das leere Benutzerpasswort.
    /// </summary>
    public string? Password { get; init; }

    /// <summary>
    /// Das Empfängerzertifikat (mit privatem Schlüssel) für Public-Key-verschlüsselte Dokumente.
    /// </summary>
    public X509Certificate2? RecipientCertificate { get; init; }

    /// <summary>
    /// Die Filter zum Dekodieren von Streams.
    /// </summary>
    public FilterRegistry Filters { get; init; } = FilterRegistry.Default;

    /// <summary>
    /// Die höchste dekodierte Grösse eines Streams in Bytes.
    /// </summary>
    public long MaxDecodedStreamBytes { get; init; } = 256L * 1024 * 1024;

    /// <summary>
    /// Die höchste Schachtelungstiefe von Arrays und Dictionaries.
    /// </summary>
    public int MaxNestingDepth { get; init; } = 64;

    /// <summary>
    /// Die höchste Zahl von Objekten (Objektströme, Reparatur).
    /// </summary>
    public int MaxObjectCount { get; init; } = 8_388_607;

    /// <summary>
    /// Die höchste Zahl von xref-Sektionen in einer Prev-Kette.
    /// </summary>
    public int MaxXRefSections { get; init; } = 1024;
}
