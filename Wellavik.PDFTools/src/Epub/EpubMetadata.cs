namespace Wellavik.PDFTools.Epub;

/// <summary>
/// Titel, Sprache und Verfasser eines EPUB. Ohne <see cref="Identifier"/> leitet der Schreiber
/// die Kennung aus dem Inhalt ab.
/// </summary>
public sealed record EpubMetadata(string Title, string Language, string? Author = null, string? Identifier = null);

/// <summary>Eine zusaetzliche Mediendatei des EPUB: Name im Paket, Bytes und Medientyp.</summary>
public sealed record EpubMediaResource(string Name, byte[] Bytes, string MediaType);
