namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Ein Eintrag eines Archivs, wie ihn <see cref="ArchiveReader.List(byte[], string?, string?, ArchiveBudget?)"/> meldet.
/// Eine unbekannte Groesse ist -1 (etwa bei einem Einzelstrom wie .gz), ebenso eine unbekannte gepackte Groesse.
/// </summary>
/// <param name="Name">Der Pfad im Archiv mit '/' als Trenner; Ordner enden auf '/', wo das Format es so fuehrt.</param>
/// <param name="Size">Die entpackte Groesse in Bytes; -1 wenn unbekannt.</param>
/// <param name="Modified">Die letzte Aenderung; default wenn unbekannt.</param>
/// <param name="IsDirectory">Der Eintrag ist ein Ordner.</param>
/// <param name="PackedSize">Die gepackte Groesse in Bytes; -1 wenn unbekannt.</param>
/// <param name="CryptoSalt">Das Salz der Verschluesselung, soweit das Format es meldet.</param>
/// <param name="IsEncrypted">Der Inhalt ist verschluesselt.</param>
/// <param name="EncryptionMethod">Das Verschluesselungsverfahren, soweit bekannt.</param>
/// <param name="CompressionMethod">Das Packverfahren (etwa „Store“, „Deflate“, „LZMA“).</param>
/// <param name="Attributes">Die Dateiattribute des Formats (DOS-Bits, bei Unix-Herkunft der Modus im oberen Wort).</param>
/// <param name="UnixMode">Die Unix-Rechte.</param>
/// <param name="Owner">Der Name des Eigners.</param>
/// <param name="Group">Der Name der Gruppe.</param>
/// <param name="Uid">Die Nummer des Eigners.</param>
/// <param name="Gid">Die Nummer der Gruppe.</param>
/// <param name="SymlinkTarget">Das Ziel eines Links.</param>
/// <param name="IsSymlink">Der Eintrag ist ein symbolischer Link.</param>
public sealed record ArchiveEntry(
    string Name,
    long Size,
    DateTimeOffset Modified,
    bool IsDirectory = false,
    long PackedSize = -1,
    byte[]? CryptoSalt = null,
    bool IsEncrypted = false,
    string? EncryptionMethod = null,
    string? CompressionMethod = null,
    uint? Attributes = null,
    UnixFileMode? UnixMode = null,
    string? Owner = null,
    string? Group = null,
    int? Uid = null,
    int? Gid = null,
    string? SymlinkTarget = null,
    bool IsSymlink = false);
