/*
 * Opens an archive in any supported format from bytes held in memory and answers three questions:
 * which entries it has (List), the bytes of one entry (Extract), and all names with their contents
 * (ExtractAll). Each public call first detects the format and then switches to a reader for that
 * format. Compressed TAR files are handled in two steps: the compression layer is decompressed
 * into one byte array, and that array is then read as plain TAR. Single-stream compressors have no
 * names inside, so they show one pseudo-entry named after the file. Decompressed sizes are checked
 * against an ArchiveBudget, which falls back to ArchiveBudget.Standard when the caller passes
 * none.
 */
using System.IO;
using System.Text;
using Wellavik.PDFTools.Archives.Cab;
using Wellavik.PDFTools.Archives.Rar;
using Wellavik.PDFTools.Archives.SevenZip;
using Wellavik.PDFTools.Archives.Zip;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Öffnet ein Archiv, gleich in welchem Format. Der Anrufer benennt das
/// Format nicht — die Signatur in den Daten sagt es, der Namenshinweis
/// dient nur der Rückfallebene.
///
/// Diese Schicht stellt den <b>Umschlag</b> dar. Ein tar.gz ist ein TAR,
/// in gzip verpackt: der Umschlag wird entpackt, und erst dann wird die
/// TAR-Schicht gelesen.
/// </summary>
public static partial class ArchiveReader
{
    /// <summary>Die Namen samt Größe, ohne dass ein Eintrag entpackt wird.</summary>
    public static IReadOnlyList<ArchiveEntry> List(byte[] daten, string? dateiname = null, string? password = null, ArchiveBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(daten);
        ArchiveFormat art = ArchiveDetector.Detect(daten, dateiname);
        // Listing a single-stream format decompresses nothing; the size is reported as -1 and the
        // date as default. TAR envelopes are fully decompressed even for listing, because the TAR
        // headers sit inside the compressed stream.
        switch (art)
        {
            case ArchiveFormat.Zip:
                return ZipListe(daten);
            case ArchiveFormat.Tar:
                return TarListe(daten);
            case ArchiveFormat.TarGZip:
                return TarListe(GzipAuspacken(daten, budget));
            case ArchiveFormat.TarBZip2:
                // MantelGedeckelt hands a cap taken from the budget to decoders that accept one.
                // XZ instead gets a fixed cap of 512 * 1024 * 1024 = 536,870,912 bytes, and the
                // budget judges the result only afterwards.
                return TarListe(MantelGedeckelt("tar.bz2", daten, budget, (d, h) => Bzip2Decoder.Decode(d, h)));
            case ArchiveFormat.TarXz:
                return TarListe(MantelGeprueft("tar.xz", daten, budget, d => XzDecoder.Decode(d, 512 * 1024 * 1024)));
            case ArchiveFormat.TarZstandard:
                return TarListe(MantelGedeckelt("tar.zst", daten, budget, (d, h) => ZstdDecoder.Decode(d, h)));
            case ArchiveFormat.BZip2:
                // The pseudo-name is the file name without the extension, so "notes.txt.bz2"
                // becomes "notes.txt"; with no matching name it is "inhalt". Extract must later be
                // given exactly this name.
                return new[] { new ArchiveEntry(OhneEndung(dateiname, ".bz2"), -1, default, false, -1, null, false) };
            case ArchiveFormat.GZip:
                // For GZip the name stored in the gzip header is preferred over the file name.
                return new[] { new ArchiveEntry(GzipName(daten, dateiname), -1, default, false, -1, null, false) };
            case ArchiveFormat.Xz:
                return new[] { new ArchiveEntry(OhneEndung(dateiname, ".xz"), -1, default, false, -1, null, false) };
            case ArchiveFormat.Zstandard:
                return new[] { new ArchiveEntry(OhneEndung(dateiname, ".zst"), -1, default, false, -1, null, false) };
            case ArchiveFormat.Lz4:
                return new[] { new ArchiveEntry(OhneEndung(dateiname, ".lz4"), -1, default, false, -1, null, false) };
            case ArchiveFormat.Lzma:
                return new[] { new ArchiveEntry(OhneEndung(dateiname, ".lzma"), -1, default, false, -1, null, false) };
            case ArchiveFormat.SevenZip:
                return SiebenZipListe(daten, password);
            case ArchiveFormat.Rar:
                return RarListe(daten, password);
            case ArchiveFormat.Cab:
                return CabListe(daten);
            case ArchiveFormat.Compress:
                return new[] { new ArchiveEntry(OhneEndung(dateiname, ".Z"), -1, default, false, -1, null, false) };
            case ArchiveFormat.Cpio:
                return Legacy.CpioReader.List(daten);
            case ArchiveFormat.Ar:
                return Legacy.ArReader.List(daten);
            case ArchiveFormat.StuffIt:
                return Legacy.StuffItReader.List(daten);
            case ArchiveFormat.Iso9660:
                return Iso.Iso9660Reader.List(daten);
            case ArchiveFormat.Udf:
                return Iso.UdfReader.List(daten);
            case ArchiveFormat.Dmg:
                return Apple.AppleDiskImage.List(daten);
            case ArchiveFormat.AppleArchive:
                return Apple.AppleArchiveReader.List(daten);
            // Data whose format is not recognised raises InvalidDataException. A recognised format
            // with no case here raises NotSupportedException and names the format.
            case ArchiveFormat.Unknown:
                throw new InvalidDataException("Die Daten tragen keine bekannte Archiv-Signatur.");
            default:
                throw new NotSupportedException(NochNicht(art));
        }
    }

    /// <summary>
    /// Die Namen eines Verbunds ohne einen einzigen Eintrag zu entpacken.
    /// </summary>
    public static IReadOnlyList<ArchiveEntry> List(ArchiveVolumeSet teile, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(teile);
        // The pattern "is A or B" applies only to Scheme, so the test reads: multipart, and the
        // scheme is one of the two RAR naming schemes. RAR volumes are read as a chain, not joined
        // together.
        if (teile.IsMultiPart && teile.Scheme is ArchiveVolumeScheme.RarPart or ArchiveVolumeScheme.RarOld)
        {
            return RarVerbundListe(teile.Parts);
        }
        // A CAB chain is recognised from the signature of the first part alone.
        if (teile.IsMultiPart && ArchiveDetector.Detect(teile.Parts[0]) == ArchiveFormat.Cab)
        {
            return CabKetteListe(teile.Parts);
        }
        // Every other set is joined into one byte array and read like a single file. No budget is
        // passed, so the helpers use ArchiveBudget.Standard.
        return List(Zusammensetzen(teile), teile.Name, password);
    }

    /// <summary>Einen Eintrag aus einem Verbund holen, ohne die Teile vorher zu vereinigen.</summary>
    public static byte[]? Extract(ArchiveVolumeSet teile, string eintrag, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(teile);
        ArgumentNullException.ThrowIfNull(eintrag);
        if (teile.IsMultiPart && teile.Scheme is ArchiveVolumeScheme.RarPart or ArchiveVolumeScheme.RarOld)
        {
            // The routing matches List(ArchiveVolumeSet), so names from that listing can be
            // fetched here.
            return Rar.RarVerbund.Entpacke(teile.Parts, eintrag, password);
        }
        if (teile.IsMultiPart && ArchiveDetector.Detect(teile.Parts[0]) == ArchiveFormat.Cab)
        {
            return CabArchiveReader.Entpacke(teile.Parts, eintrag);
        }
        return Extract(Zusammensetzen(teile), eintrag, teile.Name, password);
    }

    /// <summary>
    /// CAB stores paths with backslashes; they are turned into '/' so the names look like those of
    /// the other formats. CabHolen converts them back for the lookup.
    /// </summary>
    private static List<ArchiveEntry> CabKetteListe(IReadOnlyList<byte[]> kabinette)
    {
        List<ArchiveEntry> ergebnis = [];
        foreach (CabEintrag e in CabArchiveReader.Liste(kabinette))
        {
            ergebnis.Add(new ArchiveEntry(e.Name.Replace('\\', '/'), e.Groesse, e.Geaendert,
                IsDirectory: false, PackedSize: -1, CryptoSalt: null, IsEncrypted: false,
                EncryptionMethod: null, CompressionMethod: e.Kompression, Attributes: e.Attribute));
        }
        return ergebnis;
    }

    private static List<ArchiveEntry> RarVerbundListe(IReadOnlyList<byte[]> teile)
    {
        // Only the entry list, the second item of the tuple returned by Lies, is used.
        List<RarVerbund.VerbundEintrag> eintraege = RarVerbund.Lies(teile).Item2;
        List<ArchiveEntry> ergebnis = new(eintraege.Count);
        foreach (RarVerbund.VerbundEintrag ve in eintraege)
        {
            RarEintrag e = ve.Eintrag;
            // A RAR entry with no modification time gets default(DateTime).
            ergebnis.Add(new ArchiveEntry(e.Name, e.Groesse, e.Geaendert ?? default,
                e.IstOrdner, e.GepackteGroesse, CryptoSalt: null,
                IsEncrypted: e.IstVerschluesselt, EncryptionMethod: null, e.VerfahrenName,
                Attributes: e.Attribute));
        }
        return ergebnis;
    }

    /// <summary>
    /// NumericSplit parts are plain consecutive byte pieces, so Combined is already the whole
    /// archive. ZIP split parts are merged by ZipSplit.Vereinige. Any other multipart scheme
    /// throws, and a single part is taken as it is.
    /// </summary>
    private static byte[] Zusammensetzen(ArchiveVolumeSet teile) => teile.IsMultiPart
        ? teile.Scheme switch
        {
            ArchiveVolumeScheme.NumericSplit => teile.Combined,
            ArchiveVolumeScheme.ZipSplit => Zip.ZipSplit.Vereinige(teile.Parts),
            _ => throw new NotSupportedException($"Der mehrteilige Verbund ({teile.Scheme}) mit {teile.Parts.Count} Teilen wird noch nicht " +
                "zusammengesetzt; seine Teile sind keine reinen Byte-Stuecke."),
        }
        : teile.Combined;

    /// <summary>Legt einen einzelnen Eintrag in den Arbeitsspeicher — für Daten, die ohnehin ganz anliegen.</summary>
    public static byte[]? Extract(byte[] daten, string eintrag, string? dateiname = null, string? password = null, ArchiveBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(daten);
        ArgumentNullException.ThrowIfNull(eintrag);
        ArchiveFormat art = ArchiveDetector.Detect(daten, dateiname);
        switch (art)
        {
            // Extract uses the same detection and format routing as List(byte[]), so a name that
            // List reports leads to the same reader here.
            case ArchiveFormat.Zip:
                return ZipHolen(daten, eintrag, password, budget);
            case ArchiveFormat.Tar:
                return TarHolen(daten, eintrag);
            case ArchiveFormat.TarGZip:
                return TarHolen(GzipAuspacken(daten, budget), eintrag);
            case ArchiveFormat.TarBZip2:
                return TarHolen(MantelGedeckelt("tar.bz2", daten, budget, (d, h) => Bzip2Decoder.Decode(d, h)), eintrag);
            case ArchiveFormat.TarXz:
                return TarHolen(MantelGeprueft("tar.xz", daten, budget, d => XzDecoder.Decode(d, 512 * 1024 * 1024)), eintrag);
            case ArchiveFormat.TarZstandard:
                return TarHolen(MantelGedeckelt("tar.zst", daten, budget, (d, h) => ZstdDecoder.Decode(d, h)), eintrag);
            case ArchiveFormat.BZip2:
                // Single-stream formats return content only when the requested name equals the
                // pseudo-name from List, compared case-sensitively; any other name gives null. For
                // "a.txt.bz2", "a.txt" decompresses and "A.TXT" returns null.
                return string.Equals(eintrag, OhneEndung(dateiname, ".bz2"), StringComparison.Ordinal)
                    ? MantelGedeckelt(eintrag, daten, budget, (d, h) => Bzip2Decoder.Decode(d, h)) : null;
            case ArchiveFormat.GZip:
                return string.Equals(eintrag, GzipName(daten, dateiname), StringComparison.Ordinal) ? GzipAuspacken(daten, budget) : null;
            case ArchiveFormat.Xz:
                return string.Equals(eintrag, OhneEndung(dateiname, ".xz"), StringComparison.Ordinal)
                    ? MantelGeprueft(eintrag, daten, budget, d => XzDecoder.Decode(d, 512 * 1024 * 1024)) : null;
            case ArchiveFormat.Zstandard:
                return string.Equals(eintrag, OhneEndung(dateiname, ".zst"), StringComparison.Ordinal)
                    ? MantelGedeckelt(eintrag, daten, budget, (d, h) => ZstdDecoder.Decode(d, h)) : null;
            case ArchiveFormat.Lz4:
                return string.Equals(eintrag, OhneEndung(dateiname, ".lz4"), StringComparison.Ordinal)
                    ? MantelGeprueft(eintrag, daten, budget, d => Lz4FrameCodec.Decode(d, 1024 * 1024 * 1024)) : null;
            case ArchiveFormat.Lzma:
                return string.Equals(eintrag, OhneEndung(dateiname, ".lzma"), StringComparison.Ordinal)
                    ? MantelGeprueft(eintrag, daten, budget, d => LzmaCodec.Entpacke(d, 512 * 1024 * 1024)) : null;
            case ArchiveFormat.SevenZip:
                return SiebenZipHolen(daten, eintrag, password);
            case ArchiveFormat.Rar:
                return RarHolen(daten, eintrag, password);
            case ArchiveFormat.Cab:
                return CabHolen(daten, eintrag);
            case ArchiveFormat.Compress:
                // The .Z LZW decoder takes the cap from the budget, like BZip2 and Zstandard.
                return string.Equals(eintrag, OhneEndung(dateiname, ".Z"), StringComparison.Ordinal)
                    ? MantelGedeckelt(eintrag, daten, budget, (d, h) => CompressLzwCodec.Decode(d, h)) : null;
            case ArchiveFormat.Cpio:
                return Legacy.CpioReader.Extract(daten, eintrag);
            case ArchiveFormat.Ar:
                return Legacy.ArReader.Extract(daten, eintrag);
            case ArchiveFormat.StuffIt:
                return Legacy.StuffItReader.Extract(daten, eintrag);
            case ArchiveFormat.Iso9660:
                return Iso.Iso9660Reader.Extract(daten, eintrag);
            case ArchiveFormat.Udf:
                return Iso.UdfReader.Extract(daten, eintrag);
            case ArchiveFormat.Dmg:
                return Apple.AppleDiskImage.Extract(daten, eintrag);
            case ArchiveFormat.AppleArchive:
                return Apple.AppleArchiveReader.Extract(daten, eintrag);
            case ArchiveFormat.Unknown:
                throw new InvalidDataException("Die Daten tragen keine bekannte Archiv-Signatur.");
            default:
                throw new NotSupportedException(NochNicht(art));
        }
    }

    /// <summary>
    /// Entpackt alle Einträge (Name + Inhalt). 7z und RAR werden in einem Durchgang
    /// entpackt; das Budget prüft jeden Eintrag und die Summe.
    /// </summary>
    public static IReadOnlyList<(ArchiveEntry Eintrag, byte[] Inhalt)> ExtractAll(byte[] daten, string? dateiname = null, string? password = null, ArchiveBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(daten);
        ArchiveBudget wirksam = budget ?? ArchiveBudget.Standard;
        long gesamt = 0;
        // 7z and RAR are decoded in one pass over the archive. Going entry by entry through
        // Extract would parse the archive again for every name, because SiebenZipHolen and
        // RarHolen list before they extract.
        if (ArchiveDetector.Detect(daten, dateiname) == ArchiveFormat.SevenZip)
        {
            List<(ArchiveEntry, byte[])> ergebnis = [];
            foreach ((SevenZipEintrag e, byte[] inhalt) in SevenZipLeser.LiesAlle(daten, 512 * 1024 * 1024, password))
            {
                if (e.IstOrdner)
                {
                    continue;
                }
                // The whole archive length stands in as the packed size, because no per-entry
                // packed size is used here. The running total is checked after each entry.
                wirksam.Pruefe(e.Name, daten.Length, inhalt.Length);
                gesamt += inhalt.Length;
                wirksam.PruefeGesamt(gesamt);
                ergebnis.Add((new ArchiveEntry(e.Name, e.Groesse, e.Geaendert ?? default, false, -1, null,
                    e.Verfahren?.Contains("AES", StringComparison.OrdinalIgnoreCase) ?? false, null, e.Verfahren, e.Attribute), inhalt));
            }
            return ergebnis;
        }
        if (ArchiveDetector.Detect(daten, dateiname) == ArchiveFormat.Rar)
        {
            List<(ArchiveEntry, byte[])> ergebnis = [];
            foreach ((RarEintrag e, byte[] inhalt) in RarArchiv.EntpackeAlle(daten, password))
            {
                wirksam.Pruefe(e.Name, daten.Length, inhalt.Length);
                gesamt += inhalt.Length;
                wirksam.PruefeGesamt(gesamt);
                ergebnis.Add((new ArchiveEntry(e.Name, e.Groesse, e.Geaendert ?? default, e.IstOrdner, e.GepackteGroesse, null,
                    e.IstVerschluesselt, null, e.VerfahrenName, e.Attribute), inhalt));
            }
            return ergebnis;
        }
        // In the general path each listed file is fetched by name. Per-entry budget checks happen
        // inside the Extract helpers, which receive the same budget; only the running total is
        // checked here.
        List<(ArchiveEntry, byte[])> ergebnisListe = [];
        foreach (ArchiveEntry e in List(daten, dateiname, password, wirksam))
        {
            if (e.IsDirectory)
            {
                continue;
            }
            byte[]? inhalt = Extract(daten, e.Name, dateiname, password, wirksam);
            // Entries that Extract cannot find by name, such as TAR entries that carry no data,
            // are left out of the result.
            if (inhalt == null)
            {
                continue;
            }
            gesamt += inhalt.Length;
            wirksam.PruefeGesamt(gesamt);
            ergebnisListe.Add((e, inhalt));
        }
        return ergebnisListe;
    }

    /// <summary>
    /// Entpackt alle Einträge (Name + Inhalt) eines Verbunds.
    /// </summary>
    public static IReadOnlyList<(ArchiveEntry Eintrag, byte[] Inhalt)> ExtractAll(ArchiveVolumeSet teile, string? password = null, ArchiveBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(teile);
        ArchiveBudget wirksam = budget ?? ArchiveBudget.Standard;
        long gesamt = 0;
        // Multipart sets of any scheme except NumericSplit (RAR, CAB, ZIP split) are fetched entry
        // by entry through the volume-set overloads. NumericSplit and single-part sets fall
        // through to the joined bytes.
        if (teile.IsMultiPart && teile.Scheme is not (ArchiveVolumeScheme.NumericSplit))
        {
            // Ein Verbund, dessen Teile nicht bloss aneinandergereiht sind: jeder
            // Eintrag wird über den Verbund geholt.
            List<(ArchiveEntry, byte[])> ergebnis = [];
            foreach (ArchiveEntry e in List(teile, password))
            {
                if (e.IsDirectory)
                {
                    continue;
                }
                byte[]? inhalt = Extract(teile, e.Name, password);
                if (inhalt != null)
                {
                    // The total is increased before the check, so the check sees the size
                    // including this entry. The volume-set Extract takes no budget, so only this
                    // total is checked against the caller's budget.
                    wirksam.PruefeGesamt(gesamt += inhalt.Length);
                    ergebnis.Add((e, inhalt));
                }
            }
            return ergebnis;
        }
        return ExtractAll(Zusammensetzen(teile), teile.Name, password, wirksam);
    }

    /// <summary>
    /// Der Kommentar eines ZIP-Archivs; für andere Formate oder unlesbare Daten null.
    /// </summary>
    public static string? GetArchiveComment(byte[] daten, string? dateiname = null)
    {
        ArgumentNullException.ThrowIfNull(daten);
        if (ArchiveDetector.Detect(daten, dateiname) == ArchiveFormat.Zip)
        {
            // Any exception while reading the ZIP yields null, so bad data reads the same as "no
            // comment".
            try
            {
                ZipArchiveReader zip = new(daten);
                return zip.ArchiveComment;
            }
            catch
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the message for formats that are detected but have no case in the switches of List
    /// and Extract.
    /// </summary>
    private static string NochNicht(ArchiveFormat art) => $"Das Format {Anzeigename(art)} wird erkannt, aber noch nicht gelesen.";

    /// <summary>
    /// Only the formats listed here get a readable name; all others show their enum name.
    /// </summary>
    private static string Anzeigename(ArchiveFormat art) => art switch
    {
        ArchiveFormat.BZip2 => "BZIP2 (.bz2)",
        ArchiveFormat.TarBZip2 => "BZIP2 (.tar.bz2)",
        ArchiveFormat.Xz => "XZ (.xz)",
        ArchiveFormat.TarXz => "XZ (.tar.xz)",
        ArchiveFormat.Zstandard => "Zstandard (.zst)",
        ArchiveFormat.TarZstandard => "Zstandard (.tar.zst)",
        ArchiveFormat.Lz4 => "LZ4 (.lz4)",
        ArchiveFormat.SevenZip => "7z",
        ArchiveFormat.Rar => "RAR",
        ArchiveFormat.Cab => "CAB",
        ArchiveFormat.Lzma => "LZMA (.lzma)",
        _ => art.ToString(),
    };

    // ----- 7z ----------------------------------------------------------------

    private static List<ArchiveEntry> SiebenZipListe(byte[] daten, string? password)
    {
        List<ArchiveEntry> ergebnis = new();
        foreach (SevenZipEintrag e in SevenZipLeser.Liste(daten, password))
        {
            // Directories are reported with size 0 whatever size the 7z reader gives. The packed
            // size is unknown (-1).
            ergebnis.Add(new ArchiveEntry(e.Name, e.IstOrdner ? 0 : e.Groesse, e.Geaendert ?? default, e.IstOrdner, -1, null, e.Verfahren?.Contains("AES", StringComparison.OrdinalIgnoreCase) ?? false, null, e.Verfahren, e.Attribute));
        }
        return ergebnis;
    }

    private static byte[]? SiebenZipHolen(byte[] daten, string name, string? password)
    {
        // The listing is checked first, so a missing name or a directory returns null before
        // LiesEintrag runs. This means the archive is parsed twice.
        bool vorhanden = SevenZipLeser.Liste(daten, password).Any(e => !e.IstOrdner && string.Equals(e.Name, name, StringComparison.Ordinal));
        return vorhanden ? SevenZipLeser.LiesEintrag(daten, name, 512 * 1024 * 1024, password) : null;
    }

    // ----- RAR ---------------------------------------------------------------

    private static List<ArchiveEntry> RarListe(byte[] daten, string? passwort)
    {
        RarArchivInfo info = RarArchiv.Lies(daten, passwort);
        List<ArchiveEntry> ergebnis = new(info.Eintraege.Count);
        foreach (RarEintrag e in info.Eintraege)
        {
            ergebnis.Add(new ArchiveEntry(e.Name, e.Groesse, e.Geaendert ?? default,
                e.IstOrdner, e.GepackteGroesse, CryptoSalt: null,
                IsEncrypted: e.IstVerschluesselt, EncryptionMethod: null, e.VerfahrenName,
                Attributes: e.Attribute));
        }
        return ergebnis;
    }

    private static byte[]? RarHolen(byte[] daten, string name, string? passwort)
    {
        // Backslashes in the requested name become '/' before matching, so "docs\a.txt" finds
        // "docs/a.txt". The match is case-sensitive.
        string gesucht = name.Replace('\\', '/');
        bool vorhanden = RarArchiv.Lies(daten, passwort).Eintraege.Exists(e => !e.IstOrdner && string.Equals(e.Name, gesucht, StringComparison.Ordinal));
        return vorhanden ? RarArchiv.Entpacke(daten, gesucht, passwort) : null;
    }

    // ----- CAB ---------------------------------------------------------------

    private static List<ArchiveEntry> CabListe(byte[] daten)
    {
        List<ArchiveEntry> ergebnis = [];
        foreach (CabEintrag e in CabArchiveReader.Liste(daten))
        {
            ergebnis.Add(new ArchiveEntry(e.Name.Replace('\\', '/'), e.Groesse, e.Geaendert,
                IsDirectory: false, PackedSize: -1, CryptoSalt: null, IsEncrypted: false,
                EncryptionMethod: null, CompressionMethod: e.Kompression, Attributes: e.Attribute));
        }
        return ergebnis;
    }

    private static byte[]? CabHolen(byte[] daten, string name)
    {
        // The conversion runs the other way from CabListe: '/' becomes '\' to match the stored
        // names, and letter case is ignored. For example, "Docs/A.TXT" matches a stored
        // "docs\a.txt".
        string gesucht = name.Replace('/', '\\');
        return CabArchiveReader.Liste(daten).Any(e => string.Equals(e.Name, gesucht, StringComparison.OrdinalIgnoreCase))
            ? CabArchiveReader.Entpacke(daten, name)
            : null;
    }

    private static List<ArchiveEntry> ZipListe(byte[] daten)
    {
        // Only ArgumentException, IOException and OverflowException from the ZIP reader are
        // wrapped as InvalidDataException. Other exceptions pass through unchanged.
        try
        {
            using ZipArchiveReader zip = new(daten);
            List<ArchiveEntry> ergebnis = new(zip.Entries.Count);
            foreach (ZipCentralEntry e in zip.Entries)
            {
                ergebnis.Add(new ArchiveEntry(e.Name, e.UncompressedSize, e.ModifiedTime, e.IsDirectory, e.CompressedSize,
                    CryptoSalt: null, IsEncrypted: e.IsEncrypted,
                    EncryptionMethod: e.IsEncrypted ? e.EncryptionMethod.ToString() : null,
                    CompressionMethod: (e.IsWinZipAes ? e.ActualCompressionMethod : e.CompressionMethod).ToString(),
                    Attributes: e.ExternalAttributes));
            }
            return ergebnis;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or OverflowException)
        {
            throw new InvalidDataException("Das ZIP ist unlesbar.", ex);
        }
    }

    private static byte[]? ZipHolen(byte[] daten, string name, string? password, ArchiveBudget? budget)
    {
        try
        {
            ZipArchiveReader zip = new(daten);
            ArchiveBudget wirksam = budget ?? ArchiveBudget.Standard;
            foreach (ZipCentralEntry e in zip.Entries)
            {
                if (string.Equals(e.Name, name, StringComparison.Ordinal) && !e.IsDirectory)
                {
                    // The budget is checked from central-directory sizes before anything is
                    // decompressed. A negative compressed size falls back to the whole archive
                    // length, and an unknown uncompressed size skips the check.
                    long gepackt = e.CompressedSize >= 0 ? e.CompressedSize : daten.Length;
                    if (e.UncompressedSize < 0)
                    {
                        break; // unbekannte Größe — nicht raten
                    }
                    wirksam.Pruefe(e.Name, gepackt, e.UncompressedSize);
                    // Only the first matching file entry is checked.
                    break;
                }
            }
            // Extraction runs whether or not a matching entry was found in the loop.
            return zip.Extract(name, password);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or OverflowException)
        {
            throw new InvalidDataException("Das ZIP ist unlesbar.", ex);
        }
    }

    private static List<ArchiveEntry> TarListe(byte[] daten)
    {
        try
        {
            using MemoryStream ms = new(daten, false);
            using System.Formats.Tar.TarReader tar = new(ms, leaveOpen: false);
            List<ArchiveEntry> ergebnis = new();
            // GetNextEntry returns null at the end of the archive, which ends the loop.
            while (tar.GetNextEntry() is { } eintrag)
            {
                bool link = eintrag.EntryType == System.Formats.Tar.TarEntryType.SymbolicLink;
                System.Formats.Tar.PosixTarEntry? posix = eintrag as System.Formats.Tar.PosixTarEntry;
                ergebnis.Add(new ArchiveEntry(
                    eintrag.Name,
                    eintrag.Length,
                    eintrag.ModificationTime,
                    eintrag.EntryType == System.Formats.Tar.TarEntryType.Directory,
                    -1,
                    null,
                    false,
                    null,
                    Attributes: (uint)eintrag.Mode << 16,
                    UnixMode: eintrag.Mode,
                    Owner: posix?.UserName,
                    Group: posix?.GroupName,
                    Uid: eintrag.Uid,
                    Gid: eintrag.Gid,
                    SymlinkTarget: eintrag.LinkName,
                    IsSymlink: link));
            }
            return ergebnis;
        }
        catch (Exception ex) when (ex is IOException or FormatException or ArgumentException or OverflowException)
        {
            throw new InvalidDataException("Das TAR ist unlesbar.", ex);
        }
    }

    private static byte[]? TarHolen(byte[] daten, string name)
    {
        try
        {
            using MemoryStream ms = new(daten, false);
            using System.Formats.Tar.TarReader tar = new(ms, leaveOpen: false);
            // The first entry with the exact name that has data or is a regular file wins; later
            // entries with the same name are never reached. Directories and links without data are
            // skipped, and the search ends with null.
            while (tar.GetNextEntry() is { } eintrag)
            {
                // An empty regular file has no data stream; it still extracts, as zero bytes.
                if (string.Equals(eintrag.Name, name, StringComparison.Ordinal)
                    && (eintrag.DataStream is not null || eintrag.EntryType is System.Formats.Tar.TarEntryType.RegularFile or System.Formats.Tar.TarEntryType.V7RegularFile))
                {
                    using MemoryStream ziel = new();
                    // A regular file with a null data stream yields an empty array.
                    eintrag.DataStream?.CopyTo(ziel);
                    return ziel.ToArray();
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or FormatException or ArgumentException or OverflowException)
        {
            throw new InvalidDataException("Das TAR ist unlesbar.", ex);
        }
    }

    /// <summary>
    /// Reads the original file name from the gzip header (RFC 1952). Byte 3 is the flag byte; 0x08
    /// marks a stored name and 0x04 an extra field. That field starts after the 10-byte header with
    /// a two-byte little-endian length at bytes 10 and 11.
    /// </summary>
    private static string GzipName(byte[] daten, string? dateiname)
    {
        // .NET liest den FNAME-Strom nicht; ohne ihn nackter Name.
        if (daten.Length > 10 && (daten[3] & 0x08) != 0) // FNAME
        {
            // Strom Name\0 hinter dem 10-Byte-Kopf und einem etwaigen FEXTRA-Feld.
            int start = (daten[3] & 0x04) == 0 ? 10 : daten.Length > 12 ? 12 + (daten[10] | (daten[11] << 8)) : daten.Length;
            int de = start < daten.Length ? Array.IndexOf(daten, (byte)0, start) : -1;
            // The name runs up to the first zero byte and is decoded as ISO 8859-1, as the gzip
            // format defines it. An empty name (de == start) or a missing terminator (-1) falls
            // back to the file name.
            if (de > start)
            {
                return Encoding.Latin1.GetString(daten, start, de - start);
            }
        }
        // "dir/x.gz" gives "x", and a name without ".gz" gives "inhalt".
        return dateiname != null && dateiname.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileName(dateiname)[..^3]
            : "inhalt";
    }

    /// <summary>
    /// The directory part is dropped and the extension is matched in any letter case, so
    /// "dir/REPORT.BZ2" with ".bz2" gives "REPORT". A null name gives "inhalt".
    /// </summary>
    private static string OhneEndung(string? dateiname, string endung) => dateiname != null && dateiname.EndsWith(endung, StringComparison.OrdinalIgnoreCase)
        ? Path.GetFileName(dateiname)[..^endung.Length]
        : "inhalt";

    /// <summary>
    /// Entpackt den Mantel mit dem Deckel aus dem Budget und prüft danach das Ergebnis.
    /// </summary>
    private static byte[] MantelGedeckelt(string wer, byte[] daten, ArchiveBudget? budget, Func<byte[], int, byte[]> entpacke)
    {
        ArchiveBudget wirksam = budget ?? ArchiveBudget.Standard;
        // The cap handed to the decoder is derived from the compressed length. Pruefe then judges
        // the actual output size against that same compressed length.
        byte[] roh = entpacke(daten, wirksam.CodecDeckel(daten.Length));
        wirksam.Pruefe(wer, daten.Length, roh.Length);
        return roh;
    }

    /// <summary>
    /// Für die Entpacker mit eigenem Deckel (XZ/LZ4/LZMA):
    /// das Budget prüft hier erst nach dem Entpacken.
    /// </summary>
    private static byte[] MantelGeprueft(string wer, byte[] daten, ArchiveBudget? budget, Func<byte[], byte[]> entpacke)
    {
        ArchiveBudget wirksam = budget ?? ArchiveBudget.Standard;
        // The decoder runs to the end under its own fixed cap, so memory is bounded by that cap
        // rather than by the budget.
        byte[] roh = entpacke(daten);
        wirksam.Pruefe(wer, daten.Length, roh.Length);
        return roh;
    }

    private static byte[] GzipAuspacken(byte[] daten, ArchiveBudget? budget = null)
    {
        ArchiveBudget wirksam = budget ?? ArchiveBudget.Standard;
        int deckel = wirksam.CodecDeckel(daten.Length);
        try
        {
            using MemoryStream quelle = new(daten, false);
            using System.IO.Compression.GZipStream gz = new(quelle, System.IO.Compression.CompressionMode.Decompress);
            using MemoryStream ziel = new();
            byte[] rest = new byte[81920];
            // Reading stops once deckel + 1 bytes are held, so an oversized stream shows up as
            // length deckel + 1 instead of being read in full, and Pruefe judges that length. With
            // deckel 100,000, the first read takes 81,920 bytes and the second min(81,920, 18,081)
            // = 18,081. That makes 100,001 bytes, which ends the loop.
            while (ziel.Length <= deckel)
            {
                int n = gz.Read(rest, 0, (int)Math.Min(rest.Length, deckel + 1 - ziel.Length));
                if (n <= 0)
                {
                    break;
                }
                ziel.Write(rest, 0, n);
            }
            wirksam.Pruefe("gzip", daten.Length, ziel.Length);
            return ziel.ToArray();
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or OverflowException)
        {
            throw new InvalidDataException("Das GZip ist unlesbar.", ex);
        }
    }
}
