using System.Buffers.Binary;
using System.IO.Compression;

namespace Wellavik.PDFTools.Archives.Zip;

/// <summary>
/// Optionen für das Schreiben eines neuen ZIP-Archivs. Alle Felder sind
/// optional (Default-Init) und funktionieren ohne Verschlüsselung.
/// </summary>
public sealed class ZipWriteOptions
{
    /// <summary>
    /// Die Standard-Kompressionsmethode für die Einträge (Standard: Deflate).
    /// </summary>
    public ZipCompressionMethod Compression { get; init; } = ZipCompressionMethod.Deflate;

    /// <summary>
    /// Das Passwort für die Verschlüsselung (falls <see cref="Encryption"/> != None ist).
    /// </summary>
    public string? Password { get; init; }

    /// <summary>
    /// Das zu verwendende Verschlüsselungsverfahren.
    /// </summary>
    public ZipEncryptionMethod Encryption { get; init; }

    /// <summary>
    /// Globaler Kommentar im End of Central Directory (EOCD).
    /// </summary>
    public string? ArchiveComment { get; init; }

    /// <summary>
    /// Erzwingt ZIP64 Metadaten, auch wenn die Daten klein genug sind (default false).
    /// </summary>
    public bool ForceZip64 { get; init; } = false;

    /// <summary>
    /// Fügt Extended Timestamp (0x5455) Felder hinzu.
    /// Standard ist true.
    /// </summary>
    public bool IncludeExtendedTimestamps { get; init; } = true;

    /// <summary>
    /// Fügt NTFS Extra Felder (0x000A) mit Windows FILETIME hinzu. Standard false.
    /// </summary>
    public bool IncludeNtfsTimestamps { get; init; } = false;
}

/// <summary>
/// Ein Eintrag zum Schreiben. Repräsentiert eine Datei im ZIP.
/// </summary>
public sealed class ZipWriteEntry
{
    /// <summary>
    /// Pfadname im ZIP (z. B. "ordner/datei.txt"). Ordner enden mit /.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Inhalt (byte[]). für Directories ist dies leer.
    /// </summary>
    public required byte[] Content { get; init; }

    /// <summary>
    /// UTC Änderungszeit des entpackten Elements.
    /// </summary>
    public DateTimeOffset Modified { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Dateikommentar im zentralen Verzeichnis.
    /// </summary>
    public string? Comment { get; init; }

    /// <summary>
    /// Setzt die Unix Dateiberechtigungen (z. B. 0755).
    /// </summary>
    public int? UnixPermissions { get; init; }

    /// <summary>
    /// Gibt an, ob der Eintrag ein leeres Verzeichnis ist.
    /// </summary>
    public bool IsDirectory { get; init; }
}
