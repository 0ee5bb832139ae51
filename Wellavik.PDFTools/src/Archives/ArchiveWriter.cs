using System.Formats.Tar;
using System.IO.Compression;
using Wellavik.PDFTools.Archives.Cab;
using Wellavik.PDFTools.Archives.Iso;
using Wellavik.PDFTools.Archives.Legacy;
using Wellavik.PDFTools.Archives.SevenZip;
using Wellavik.PDFTools.Archives.Tar;
using Wellavik.PDFTools.Archives.Zip;

namespace Wellavik.PDFTools.Archives;

/// <summary>
/// Baut Archive: ZIP, TAR, .tar.gz, 7z, CAB, cpio, ar, ISO 9660 und UDF sowie
/// Ein-Datei-Mantel. Ordner werden rekursiv aufgenommen, die Pfade mit
/// <c>/</c> geschrieben.
/// </summary>
public static class ArchiveWriter
{
    /// <summary>Packt einen Ordner rekursiv als ZIP.</summary>
    public static byte[] CreateZip(string ordner) => CreateZip(ordner, null);

    /// <summary>
    /// Packt einen Ordner rekursiv als ZIP. <paramref name="options"/> wird an den
    /// ZIP-Schreiber weitergereicht.
    /// </summary>
    public static byte[] CreateZip(string ordner, ZipWriteOptions? options)
    {
        PruefeOrdner(ordner);
        var writer = new ZipArchiveWriter(options);
        foreach (var datei in Dateien(ordner))
        {
            var name = Eintragsname(ordner, datei);
            // The whole file is read into memory; the finished archive is also returned as a
            // single byte array.
            var inhalt = File.ReadAllBytes(datei);
            var geaendert = File.GetLastWriteTimeUtc(datei);
            writer.AddFile(name, inhalt, geaendert);
        }

        return writer.Build();
    }

    /// <summary>
    /// Packt einen Ordner rekursiv als TAR ueber den TAR-Schreiber von .NET.
    /// </summary>
    public static byte[] CreateTar(string ordner) => CreateTar(ordner, null);

    /// <summary>
    /// Packt einen Ordner als TAR mit den in <paramref name="options"/> gewaehlten
    /// Vorgaben; Verzeichnisse werden als eigene Eintraege geschrieben. Ohne
    /// Optionen gleicht das Ergebnis <see cref="CreateTar(string)"/>.
    /// </summary>
    public static byte[] CreateTar(string ordner, TarWriteOptions? options)
    {
        PruefeOrdner(ordner);
        if (options is null)
        {
            // Without options, .NET's own TAR writer is used. includeBaseDirectory: false makes
            // the entry names start below the folder itself, matching Eintragsname.
            using var muster = new MemoryStream();
            TarFile.CreateFromDirectory(ordner, muster, includeBaseDirectory: false);
            return muster.ToArray();
        }

        var writer = new TarArchiveWriter(options);
        // All directories are written before any file. Ordinal order puts a parent before its
        // children because the parent path is a prefix, e.g. "a" before "a/b", so each directory
        // entry comes before the entries inside it.
        foreach (var verzeichnis in Directory.EnumerateDirectories(ordner, "*", SearchOption.AllDirectories)
                                              .OrderBy(p => p, StringComparer.Ordinal))
        {
            // Directory names are relative to the packed folder and written with "/".
            var name = Eintragsname(ordner, verzeichnis);
            var geaendert = Directory.GetLastWriteTimeUtc(verzeichnis);
            writer.AddDirectory(name, geaendert);
        }

        foreach (var datei in Dateien(ordner))
        {
            var name = Eintragsname(ordner, datei);
            var inhalt = File.ReadAllBytes(datei);
            var geaendert = File.GetLastWriteTimeUtc(datei);
            writer.AddFile(name, inhalt, geaendert);
        }

        return writer.Build();
    }

    /// <summary>Wie <see cref="CreateTar(string)"/>, gzip-verpackt als <c>.tar.gz</c>.</summary>
    public static byte[] CreateTarGz(string ordner) => CreateTarGz(ordner, null);

    /// <summary>
    /// Wie <see cref="CreateTar(string, TarWriteOptions?)"/>, gzip-verpackt als
    /// <c>.tar.gz</c>.
    /// </summary>
    public static byte[] CreateTarGz(string ordner, TarWriteOptions? options)
    {
        var tar = CreateTar(ordner, options);
        using var ziel = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. Disposing the
        // GZipStream at the end of this block flushes the last compressed block and the gzip
        // trailer, so ToArray must come after the block or the output is cut short.
        using (var gz = new GZipStream(ziel, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(tar);

        return ziel.ToArray();
    }

    /// <summary>
    /// Legt ein Archiv der gewaehlten Art <paramref name="format"/> aus
    /// mitgegebenen Eintraegen an, ohne einen Ordner lesen zu muessen.
    /// <para>Die TAR-Ketten bauen erst ein TAR und packen es dann. Die
    /// Ein-Datei-Mantel nehmen genau einen Eintrag auf.</para>
    /// <para>Fuer 7z tritt <paramref name="passwort"/> hinzu. Jede andere Art
    /// weist ein mitgegebenes Wort zurueck; wer ein verschluesseltes ZIP braucht,
    /// geht ueber <see cref="CreateZip(string, ZipWriteOptions?)"/>.</para>
    /// </summary>
    public static byte[] Create(ArchiveFormat format,
        IReadOnlyList<ArchiveInputEntry> dateien, string? passwort = null)
    {
        ArgumentNullException.ThrowIfNull(dateien);
        // An empty list is rejected before the format is looked at, so every writer below gets at
        // least one entry. CreateFromFolder on an empty folder therefore fails here too.
        if (dateien.Count == 0)
            throw new ArgumentException("Es wurde keine Datei uebergeben.", nameof(dateien));
        foreach (var datei in dateien)
        {
            // The error names the whole list, not the single entry, because the entries have no
            // parameter name of their own.
            ArgumentException.ThrowIfNullOrWhiteSpace(datei.Name, nameof(dateien));
            ArgumentNullException.ThrowIfNull(datei.Inhalt, nameof(dateien));
        }
        // An empty string counts as no password. A password given for any other format throws
        // instead of being ignored, so nobody gets an unencrypted archive while thinking it is
        // protected.
        if (!string.IsNullOrEmpty(passwort) && format != ArchiveFormat.SevenZip)
        {
            throw new NotSupportedException(
                $"Ein Passwort nimmt hier nur 7z entgegen; {format} wird unverschluesselt " +
                "geschrieben. Fuer ein verschluesseltes ZIP fuehrt der Weg ueber " +
                "CreateZip mit ZipWriteOptions.");
        }

        switch (format)
        {
            case ArchiveFormat.Zip:
                {
                    var zip = new ZipArchiveWriter();
                    foreach (var datei in dateien)
                        zip.AddFile(Archivname(datei.Name), datei.Inhalt, datei.Geaendert);
                    return zip.Build();
                }
            case ArchiveFormat.Tar:
                // The TAR chains build the whole TAR in memory first and then compress it in one
                // piece.
                return TarBytes(dateien);
            case ArchiveFormat.TarGZip:
                return GzipBytes(TarBytes(dateien));
            case ArchiveFormat.TarXz:
                return XzEncoder.Encode(TarBytes(dateien));
            case ArchiveFormat.TarZstandard:
                return ZstdEncoder.Encode(TarBytes(dateien));
            case ArchiveFormat.TarBZip2:
                return Bzip2Encoder.Encode(TarBytes(dateien));
            case ArchiveFormat.SevenZip:
                var schreibEintraege = dateien
                    .Select(d => new SevenZipSchreibEintrag
                    {
                        Name = Archivname(d.Name),
                        Inhalt = d.Inhalt,
                        Geaendert = d.Geaendert,
                    });
                // Without a password, no options are passed and the 7z archive is written
                // unencrypted.
                SevenZipSchreibOptionen? sevenZipOptionen = string.IsNullOrEmpty(passwort)
                    ? null
                    : new SevenZipSchreibOptionen { Passwort = passwort };
                return SevenZipSchreiber.Schreibe(schreibEintraege, sevenZipOptionen);
            case ArchiveFormat.Cab:
                var cabEintraege = dateien
                    .Select(d => new CabWriteEntry
                    {
                        Name = Archivname(d.Name),
                        Daten = d.Inhalt,
                        Geaendert = d.Geaendert,
                    });
                return CabArchiveWriter.Schreibe(cabEintraege);
            case ArchiveFormat.GZip:
                return GzipBytes(EineDatei(format, dateien));
            case ArchiveFormat.Xz:
                return XzEncoder.Encode(EineDatei(format, dateien));
            case ArchiveFormat.Zstandard:
                return ZstdEncoder.Encode(EineDatei(format, dateien));
            case ArchiveFormat.Lz4:
                return Lz4FrameCodec.Encode(EineDatei(format, dateien));
            case ArchiveFormat.Lzma:
                return LzmaCodec.Packe(EineDatei(format, dateien));
            case ArchiveFormat.Compress:
                return CompressLzwCodec.Encode(EineDatei(format, dateien), 16,
                    blockmodus: true);
            case ArchiveFormat.BZip2:
                return Bzip2Encoder.Encode(EineDatei(format, dateien));
            case ArchiveFormat.Cpio:
                return CpioWriter.Create(dateien);
            case ArchiveFormat.Ar:
                return ArWriter.Create(dateien);
            case ArchiveFormat.Iso9660:
                return Iso9660Writer.Create(dateien);
            case ArchiveFormat.Dmg:
            case ArchiveFormat.AppleArchive:
                // nur gelesen: ein Schreiber fuer Apple-Abbilder und Apple
                // Archive ist nicht gebaut
                throw new NotSupportedException(
                    $"{format} wird nur gelesen — ein Schreiber fuer Apple-Abbilder und " +
                    "Apple Archive ist nicht gebaut.");
            case ArchiveFormat.Udf:
                return Iso.UdfWriter.Write(
                    new List<(string Name, byte[] Daten)>(
                        dateien.Select(d => (Name: d.Name, Daten: d.Inhalt))));
            case ArchiveFormat.Rar:
                // die RAR-Lizenz untersagt den Kompressor — nur lesen
                throw new NotSupportedException(
                    "RAR wird nur gelesen: die RAR-Lizenz untersagt, aus den veroeffentlichten " +
                    "Unterlagen einen RAR-Kompressor zu bauen.");
            default:
                throw new NotSupportedException(
                    $"Die Art {format} laesst sich nicht schreiben; moeglich sind ZIP, TAR, " +
                    ".tar.gz, .tar.xz, .tar.zst, 7z, CAB, cpio, ar, ISO 9660, UDF sowie die " +
                    "Ein-Datei-Mantel GZip, XZ, Zstandard, LZ4, LZMA und compress.");
        }
    }

    /// <summary>
    /// Die Ein-Datei-Mantel nehmen genau einen Eintrag entgegen: sie kennen kein
    /// Inhaltsverzeichnis.
    /// </summary>
    private static byte[] EineDatei(ArchiveFormat format,
        IReadOnlyList<ArchiveInputEntry> dateien)
    {
        // Zero entries cannot arrive from Create because it rejects an empty list first, so in
        // practice this rejects two or more entries.
        if (dateien.Count != 1)
        {
            throw new ArgumentException(
                $"Die Art {format} ist ein Ein-Datei-Mantel und nimmt genau eine Datei auf, " +
                $"nicht {dateien.Count}; fuer mehrere Dateien die Kette mit TAR waehlen.",
                nameof(dateien));
        }

        // Only the content goes into the wrapper; the entry's name and time are not written.
        return dateien[0].Inhalt;
    }

    // gzip ueber den BCL-Kasten, wie CreateTarGz
    private static byte[] GzipBytes(byte[] inhalt)
    {
        using var ziel = new MemoryStream();
        // Same order as in CreateTarGz: the GZipStream is disposed first so its trailer reaches
        // the MemoryStream, and ToArray runs only after that.
        using (var gz = new GZipStream(ziel, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(inhalt);

        return ziel.ToArray();
    }

    /// <summary>
    /// Wie <see cref="Create"/>, die Eintraege aber rekursiv aus einem Ordner
    /// genommen.
    /// </summary>
    public static byte[] CreateFromFolder(string ordner, ArchiveFormat format,
        string? passwort = null)
    {
        PruefeOrdner(ordner);

        // The time is the file's UTC write time with a zero offset. Every file is read completely
        // into memory before Create runs.
        var dateien = Dateien(ordner)
            .Select(p => new ArchiveInputEntry(
                Eintragsname(ordner, p),
                File.ReadAllBytes(p),
                new DateTimeOffset(File.GetLastWriteTimeUtc(p), TimeSpan.Zero)))
            .ToList();

        return Create(format, dateien, passwort);
    }

    /// <summary>
    /// Baut ein CAB aus einem Ordner, mit den vom Aufrufer gewaehlten
    /// <see cref="CabWriteOptions"/>.
    /// </summary>
    public static byte[] CreateCabFromFolder(string ordner, CabWriteOptions optionen,
        string? passwort = null)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        PruefeOrdner(ordner);

        // CAB kennt keine Verschluesselung; ein mitgegebenes Wort wird darum
        // zurueckgewiesen.
        if (!string.IsNullOrEmpty(passwort))
        {
            throw new NotSupportedException(
                $"Ein Passwort nimmt hier nur 7z entgegen; {ArchiveFormat.Cab} wird unverschluesselt " +
                "geschrieben. Fuer ein verschluesseltes ZIP fuehrt der Weg ueber " +
                "CreateZip mit ZipWriteOptions.");
        }

        // Names pass through Eintragsname and then Archivname, which replaces backslashes and
        // strips every leading slash, e.g. "\\docs\\a.txt" becomes "docs/a.txt".
        var dateien = Dateien(ordner)
            .Select(p => new CabWriteEntry
            {
                Name = Archivname(Eintragsname(ordner, p)),
                Daten = File.ReadAllBytes(p),
                Geaendert = new DateTimeOffset(File.GetLastWriteTimeUtc(p), TimeSpan.Zero),
            })
            .ToList();

        return CabArchiveWriter.Schreibe(dateien, optionen);
    }

    /// <summary>
    /// Baut ein ISO 9660 aus einem Ordner, mit den vom Aufrufer gewaehlten
    /// <see cref="IsoWriteOptions"/>.
    /// </summary>
    public static byte[] CreateIsoFromFolder(string ordner, IsoWriteOptions optionen)
    {
        ArgumentNullException.ThrowIfNull(optionen);
        PruefeOrdner(ordner);
        var dateien = Dateien(ordner).Select(p => new IsoInputEntry(
            Eintragsname(ordner, p),
            File.ReadAllBytes(p),
            new DateTimeOffset(File.GetLastWriteTimeUtc(p), TimeSpan.Zero))).ToList();
        // This path does not go through Create, so it checks for an empty folder itself.
        if (dateien.Count == 0)
            throw new ArgumentException("Der Ordner " + ordner + " enthaelt keine Datei.", nameof(ordner));
        return Iso9660Writer.Create(dateien, optionen);
    }

    /// <summary>
    /// Zerlegt ein ZIP in Teile von hoechstens <paramref name="teilgroesse"/> Byte.
    /// </summary>
    public static IReadOnlyList<byte[]> SplitZip(byte[] zip, int teilgroesse)
        => ZipSplit.Teile(zip, teilgroesse);

    /// <summary>
    /// Baut ein CAB aus allen Dateien eines Ordners als Kabinett-Kette. Jeder
    /// Teil (<paramref name="namensVorlage"/> mit dem <c>{0}</c>, etwa
    /// <c>"kette{0}.cab"</c>) bleibt hoechstens <paramref name="hoechstensJeKabinett"/>
    /// Byte gross.
    /// </summary>
    public static IReadOnlyList<byte[]> SplitCabFromFolder(string ordner,
        int hoechstensJeKabinett, string namensVorlage = "kette{0}.cab")
    {
        PruefeOrdner(ordner);
        var dateien = Dateien(ordner)
            .Select(pfad => new CabWriteEntry
            {
                Name = Eintragsname(ordner, pfad),
                Daten = File.ReadAllBytes(pfad),
                Geaendert = new DateTimeOffset(File.GetLastWriteTimeUtc(pfad), TimeSpan.Zero),
            })
            .ToList();
        // This path also skips Create and needs its own check for an empty folder.
        if (dateien.Count == 0)
            throw new ArgumentException("Der Ordner " + ordner + " enthaelt keine Datei.", nameof(ordner));
        return CabArchiveWriter.SchreibeKette(dateien, hoechstensJeKabinett, namensVorlage);
    }

    // TAR aus mitgegebenen Eintraegen mit den Vorgaben des TAR-Schreibers
    private static byte[] TarBytes(IReadOnlyList<ArchiveInputEntry> dateien)
    {
        var tar = new TarArchiveWriter();
        foreach (var datei in dateien)
            tar.AddFile(Archivname(datei.Name), datei.Inhalt, datei.Geaendert);

        return tar.Build();
    }

    // Archivnamen mit Schraegstrich als Trenner und ohne fuehrenden Schraegstrich
    private static string Archivname(string name) => name.Replace('\\', '/').TrimStart('/');

    private static void PruefeOrdner(string ordner)
    {
        // The name is checked for null or whitespace first, so the existence test only ever sees a
        // real path.
        ArgumentException.ThrowIfNullOrWhiteSpace(ordner);
        if (!Directory.Exists(ordner))
            throw new DirectoryNotFoundException("Ordner nicht gefunden: " + ordner);
    }

    /// <summary>
    /// Sorting by ordinal comparison makes the entry order independent of the culture and of the
    /// order the file system returns, so the same folder always gives the same order. Subfolders
    /// are included through AllDirectories.
    /// </summary>
    private static IEnumerable<string> Dateien(string ordner) =>
        Directory.EnumerateFiles(ordner, "*", SearchOption.AllDirectories)
                 .OrderBy(p => p, StringComparer.Ordinal);

    /// <summary>
    /// Der Name eines gepackten Eintrags: der Weg ab dem gepackten Ordner, mit
    /// <c>/</c> geschrieben, wie es Archive verlangen.
    /// </summary>
    private static string Eintragsname(string ordner, string datei) =>
        Path.GetRelativePath(ordner, datei).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>
    /// Ein in ein Archiv aufgenommener Eintrag: der Archivweg (der Schraegstrich
    /// "/" als Trenner), der rohe Inhalt und der Zeitstempel.
    /// </summary>
    public readonly record struct ArchiveInputEntry(
        string Name, byte[] Inhalt, DateTimeOffset Geaendert)
    {
        /// <summary>
        /// Entries made without a time get the current UTC time, so two runs over the same content
        /// can give different bytes.
        /// </summary>
        public ArchiveInputEntry(string name, byte[] inhalt)
            : this(name, inhalt, DateTimeOffset.UtcNow)
        { }
    }
}
