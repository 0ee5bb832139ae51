using System.Security.Cryptography;
using AlnoTo.Pdf.Content;

namespace AlnoTo.Layout.Pdf;

/// <summary>
/// Sammelt die in einer PDF benutzten Rasterbilder und gibt ihnen einen festen
/// Ressourcennamen (<c>/Im1</c>, <c>/Im2</c>, …).
/// </summary>
/// <remarks><para>
/// Ein und dasselbe Bild erscheint nur EINMAL in der Liste <see cref="Images"/>
/// und wird dann von jeder Stelle aus über denselben Namen referenziert.
/// </para></remarks>
public sealed class ImageRegistry
{
    // Einmaligkeit trotz Lookup: SHA-256 über die Bilddaten → dasselbe Bild
    // bekommt denselben Namen, also genau einen Eintrag.
    private readonly Dictionary<string, ImageEntry> _images = [];

    /// <summary>Die registrierten Bilder — die zuzustellende Liste.</summary>
    public IReadOnlyList<ImageEntry> Images => [.. _images.Values];

    /// <summary>
    /// Registriert ein Bild (die ROH-Bytes) und liefert seinen Ressourcennamen.
    /// Schon registrierte Bilder bekommen ihren bestehenden Namen — die Bilddaten
    /// werden gehasht, nicht decodiert.
    /// </summary>
    public string Register(byte[] bytes)
    {
        // The key is the SHA-256 of the raw bytes in hex, so identical data maps to one entry
        // whatever its origin.
        string key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        if (_images.TryGetValue(key, out ImageEntry existing))
            return existing.ResourceName;
        // Names come from the count and entries are never removed, so each new image gets the next
        // unused number (Im1, Im2, …).
        string name = $"Im{_images.Count + 1}";
        _images[key] = new ImageEntry(name, bytes, null);
        return name;
    }

    /// <summary>
    /// Ersetzt die ROH-Bytes des Bildes unter einem bestehenden Ressourcennamen;
    /// ein schon decodiertes Bild wird dabei verworfen.
    /// </summary>
    public void Replace(string resourceName, byte[] bytes)
    {
        // Decoded must be cleared, otherwise Resolve would keep returning the old image instead of
        // parsing the new bytes. The key stays the hash of the first registered bytes.
        Update(resourceName, entry => entry with { Bytes = bytes, Decoded = null });
    }

    /// <summary>
    /// Hinterlegt unter einem bestehenden Ressourcennamen ein schon decodiertes Bild.
    /// </summary>
    public void ReplaceWithImage(string resourceName, IRasterImage image)
    {
        // The raw bytes are kept; Resolve prefers Decoded whenever it is set.
        Update(resourceName, entry => entry with { Decoded = image });
    }

    private void Update(string resourceName, Func<ImageEntry, ImageEntry> change)
    {
        // Search by name is linear. The loop returns right after writing, so the enumeration never
        // continues over a changed dictionary.
        foreach (string key in _images.Keys)
        {
            if (string.Equals(_images[key].ResourceName, resourceName, StringComparison.Ordinal))
            {
                _images[key] = change(_images[key]);
                return;
            }
        }

        // An unknown name throws instead of registering, so a name always comes from Register.
        throw new ArgumentException(
            $"Es ist kein Bild mit dem Ressourcennamen '{resourceName}' registriert. " +
            $"Gueltig sind die von Register(...) vergebenen Namen: {FormatKnownNames()}.",
            nameof(resourceName));
    }

    private string FormatKnownNames() =>
        _images.Count == 0
            ? "(keine — es wurde noch kein Bild registriert)"
            : string.Join(", ", _images.Values.Select(e => e.ResourceName));

    /// <summary>Ein registriertes Bild: Name, ROH-Bytes und gegebenenfalls das schon decodierte Bild.</summary>
    public readonly record struct ImageEntry(string ResourceName, byte[] Bytes, IRasterImage? Decoded)
    {
        /// <summary>Das decodierte Bild — liegt keines vor, werden die Bytes geparst.</summary>
        public IRasterImage Resolve() => Decoded ?? RasterImage.Parse(Bytes);
    }
}
