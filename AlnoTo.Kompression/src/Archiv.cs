/*
 * Extracts ZIP and gzip-compressed TAR archives into a target directory under the limits of an
 * ArchivGrenzen instance. Failure comes back as a returned message string rather than an
 * exception. Both public entry points go through EntpackeMitAbbruch, which checks the inputs, runs
 * the format-specific routine, turns expected I/O and format exceptions into a message, and
 * deletes the target whenever a message results. Every entry name is normalised by Pfad and
 * confined to the target by SicherePfad. File contents are written through KopiereMitBudget, which
 * stops as soon as more bytes arrive than allowed.
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace AlnoTo.Kompression;

/// <summary>
/// Entpackt Archive mit expliziten Grenzen:
/// MaxBytes, MaxEintraege, MaxBytesJeEintrag, MaxPfadlaenge.
/// Zielgehäuse muss leer sein. Ungültige Namen blockieren.
/// </summary>
public static class Archiv
{
    #region CopyBufferSize
    /// <summary>
    /// Puffergröße für das Kopieren der Archiv-Einträge.
    /// </summary>
    private const int CopyBufferSize = 81920;
    #endregion
    #region API-Methoden
    /// <summary>
    /// Entpackt eine ZIP-Datei in ein Zielverzeichnis.
    /// </summary>
    /// <param name="datei">Pfad zur ZIP-Datei.</param>
    /// <param name="ziel">Zielverzeichnis (muss leer sein).</param>
    /// <param name="grenzen">Ressourcen-Grenzen.</param>
    /// <returns>
    /// null bei Erfolg, sonst Fehlermeldung.
    /// </returns>
    public static string? EntpackeZip(string datei, string ziel, ArchivGrenzen grenzen)
        => EntpackeMitAbbruch(datei, ziel, grenzen, EntpackeZipRoh);

    /// <summary>
    /// Entpackt eine TAR.GZ-Datei in ein Zielverzeichnis.
    /// </summary>
    /// <param name="datei">Pfad zur TAR.GZ-Datei.</param>
    /// <param name="ziel">Zielverzeichnis (muss leer sein).</param>
    /// <param name="grenzen">Ressourcen-Grenzen.</param>
    /// <returns>
    /// null bei Erfolg, sonst Fehlermeldung.
    /// </returns>
    public static string? EntpackeTarGz(string datei, string ziel, ArchivGrenzen grenzen)
        => EntpackeMitAbbruch(datei, ziel, grenzen, EntpackeTarGzRoh);
    #endregion
    #region Entpackung mit Abbruch
    /// <summary>
    /// Shared wrapper for both formats. Null arguments throw ArgumentNullException before any
    /// check; every later failure becomes a returned message.
    /// </summary>
    private static string? EntpackeMitAbbruch(
        string datei, string ziel,
        ArchivGrenzen grenzen,
        Func<string, string, ArchivGrenzen, string?> roh)
    {
        ArgumentNullException.ThrowIfNull(datei);
        ArgumentNullException.ThrowIfNull(ziel);
        ArgumentNullException.ThrowIfNull(grenzen);

        // A missing archive or a target that already has content is reported before anything is
        // created. These early returns skip BereinigeZiel, so existing content in the target is
        // not deleted here.
        if (!File.Exists(datei))
            return Schluessel.ds + datei;
        if (Directory.Exists(ziel) && Directory.EnumerateFileSystemEntries(ziel).Any())
            return Schluessel.s + ziel;

        string? ergebnis;
        try
        {
            // The target is created only after both checks pass. Exceptions of types other than
            // the listed ones propagate to the caller without cleanup.
            Directory.CreateDirectory(ziel);
            ergebnis = roh(datei, ziel, grenzen);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException
               or InvalidDataException or NotSupportedException
               or ArgumentException or FormatException)
        {
            ergebnis = Schluessel.t + ex.Message;
        }

        // Any non-null result, whether from the routine or from a caught exception, removes the
        // whole target with files already written, including a target that existed empty before
        // the call.
        if (ergebnis is not null)
            BereinigeZiel(ziel);
        return ergebnis;
    }

    /// <summary>
    /// Works in two passes. The first checks count, sizes, links and names from directory metadata
    /// alone, so a violating archive fails before any entry is written; the second pass writes.
    /// </summary>
    private static string? EntpackeZipRoh(string pfad, string ziel, ArchivGrenzen grenzen)
    {
        using var arch = ZipFile.OpenRead(pfad);

        // With MaxEintraege 100, an archive of 101 entries fails here without any per-entry work.
        if (arch.Entries.Count > grenzen.MaxEintraege)
            return Schluessel.u + grenzen.MaxEintraege + Schluessel.ae;

        long gesamt = 0;
        foreach (var eintrag in arch.Entries)
        {
            // Length is the uncompressed size declared in the archive. Example with MaxBytes 1000
            // and MaxBytesJeEintrag 500: entries of 400, 400 and 300 bytes each pass the per-entry
            // check, but the running total reaches 1100 at the third entry and the archive is
            // rejected.
            if (eintrag.Length > grenzen.MaxBytesJeEintrag)
                return Schluessel.bccp
                       + eintrag.FullName + Schluessel.bcax
                       + grenzen.MaxBytesJeEintrag + Schluessel.bcaz;

            gesamt += eintrag.Length;
            if (gesamt > grenzen.MaxBytes)
                return Schluessel.bccq + grenzen.MaxBytes + Schluessel.bcaz;

            // The upper 16 bits of ExternalAttributes carry the Unix mode. Masking the file-type
            // bits with 0xF000 and comparing with 0xA000 detects a symbolic link, which is
            // refused.
            if (((eintrag.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                return Schluessel.bccp + eintrag.FullName + Schluessel.bccr;

            if (Pfad(eintrag.FullName, grenzen.MaxPfadlaenge) is null)
                return Schluessel.bccp + eintrag.FullName + Schluessel.bccs;
        }

        foreach (var eintrag in arch.Entries)
        {
            // SicherePfad repeats the name check and also resolves the path against the target.
            // istVerz is true for names ending in a slash or backslash.
            var ziellvpfad = SicherePfad(ziel, eintrag.FullName, grenzen, out var istVerz);
            if (ziellvpfad is null)
                return Schluessel.bccp + eintrag.FullName + Schluessel.bcct;

            if (istVerz)
            {
                Directory.CreateDirectory(ziellvpfad);
                continue;
            }

            // Length was already bounded by MaxBytesJeEintrag in the first pass, so the budget
            // equals the declared length and a stream yielding more than declared is cut off. A
            // file name that appears twice makes FileMode.CreateNew in KopiereMitBudget throw
            // IOException, which EntpackeMitAbbruch turns into a message.
            using var eingabe = eintrag.Open();
            if (!KopiereMitBudget(
                    eingabe, ziellvpfad,
                    Math.Min(eintrag.Length, grenzen.MaxBytesJeEintrag)))
                return Schluessel.bccp + eintrag.FullName + Schluessel.bccu;
        }

        return null;
    }

    /// <summary>
    /// Works in a single streaming pass, checking limits for each entry as it arrives. A violation
    /// late in the archive is found after earlier files were written, and the caller's cleanup
    /// removes them.
    /// </summary>
    private static string? EntpackeTarGzRoh(string pfad, string ziel, ArchivGrenzen grenzen)
    {
        using var eingabe = File.OpenRead(pfad);
        using var gzip = new GZipStream(eingabe, CompressionMode.Decompress);
        using var tar = new TarReader(gzip);

        int anzahl = 0;
        long gesamtBytes = 0;

        TarEntry? eintrag;
        while ((eintrag = tar.GetNextEntry()) is not null)
        {
            // The counter also rises for the extended-attribute entries skipped below, so metadata
            // entries count toward MaxEintraege.
            anzahl++;
            if (anzahl > grenzen.MaxEintraege)
                return Schluessel.u + grenzen.MaxEintraege + Schluessel.ae;

            switch (eintrag.EntryType)
            {
                // Hard and symbolic links are refused outright rather than recreated.
                case TarEntryType.HardLink:
                case TarEntryType.SymbolicLink:
                    return Schluessel.bccp + eintrag.Name + Schluessel.bccr;

                case TarEntryType.CharacterDevice:
                case TarEntryType.BlockDevice:
                case TarEntryType.Fifo:
                // Devices, FIFOs and every type not listed elsewhere in this switch end the
                // extraction with a message naming the entry type.
                default:
                    return Schluessel.bccp + eintrag.Name + Schluessel.bccv
                           + eintrag.EntryType + Schluessel.bccw;

                case TarEntryType.GlobalExtendedAttributes:
                case TarEntryType.ExtendedAttributes:
                    // Here continue advances the while loop to the next entry, and no file is
                    // created.
                    continue; // Metadaten überspringen

                case TarEntryType.V7RegularFile:
                case TarEntryType.RegularFile:
                case TarEntryType.Directory:
                case TarEntryType.ContiguousFile:
                {
                    if (Pfad(eintrag.Name, grenzen.MaxPfadlaenge) is null)
                        return Schluessel.bccp + eintrag.Name + Schluessel.bccs;

                    var ziellvpfad = SicherePfad(ziel, eintrag.Name, grenzen, out var istVerz);
                    if (ziellvpfad is null)
                        return Schluessel.bccp + eintrag.Name + Schluessel.bccs;

                    // Directories are recognised by entry type; the istVerz flag from SicherePfad
                    // is not used in this routine.
                    if (eintrag.EntryType == TarEntryType.Directory)
                    {
                        Directory.CreateDirectory(ziellvpfad);
                        continue;
                    }

                    // Size limits apply only to file entries and only after the path checks.
                    // Length comes from the entry header.
                    if (eintrag.Length > grenzen.MaxBytesJeEintrag)
                        return Schluessel.bccp + eintrag.Name + Schluessel.bcax
                               + grenzen.MaxBytesJeEintrag + Schluessel.bcaz;
                    gesamtBytes += eintrag.Length;
                    if (gesamtBytes > grenzen.MaxBytes)
                        return Schluessel.bccq + grenzen.MaxBytes + Schluessel.bcaz;

                    // An entry without a data stream becomes an empty file inside a created parent
                    // directory.
                    if (eintrag.DataStream is null)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(ziellvpfad)!);
                        using var _ = File.Create(ziellvpfad);
                        continue;
                    }

                    // The declared Length is the copy budget, so data beyond the header size fails
                    // the entry.
                    if (!KopiereMitBudget(
                            eintrag.DataStream, ziellvpfad,
                            eintrag.Length))
                        return Schluessel.bccp + eintrag.Name + Schluessel.bccu;
                    // break leaves only the switch; the loop continues with the next entry.
                    break;
                }
            }
        }

        return null;
    }
    #endregion
    #region Hilfsfunktionen

    /// <summary>
    /// Creates the parent directories, then copies in CopyBufferSize chunks while counting bytes
    /// read. Example with maxBytes 100 and a stream yielding 150 bytes in one read: gelesen becomes
    /// 150, exceeds the budget, and false is returned before that chunk is written.
    /// </summary>
    private static bool KopiereMitBudget(
        Stream eingabe, string ziellvpfad,
        long maxBytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ziellvpfad)!);
        // FileMode.CreateNew throws IOException if the file already exists, so an archive naming
        // the same file twice fails instead of overwriting.
        using var ausgabe = new FileStream(ziellvpfad, FileMode.CreateNew, FileAccess.Write);
        var puffer = new byte[CopyBufferSize];
        long gelesen = 0;
        int n;
        while ((n = eingabe.Read(puffer, 0, puffer.Length)) > 0)
        {
            gelesen += n;
            if (gelesen > maxBytes)
                return false;
            ausgabe.Write(puffer, 0, n);
        }
        return true;
    }

    /// <summary>
    /// Returns the absolute output path for an entry, or null when the name fails Pfad or resolves
    /// outside the target.
    /// </summary>
    private static string? SicherePfad(
        string ziel, string eintragPfad,
        ArchivGrenzen grenzen,
        out bool istVerz)
    {
        istVerz = eintragPfad.EndsWith('/') || eintragPfad.EndsWith('\\');
        var pfad = Pfad(eintragPfad, grenzen.MaxPfadlaenge);
        if (pfad is null)
            return null;

        ReadOnlySpan<char> lfg = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ziel));
        // Appending exactly one separator to the trimmed full target makes the prefix test match
        // whole directory names. For target /tmp/out the prefix is /tmp/out/, so a path resolving
        // to /tmp/outx/a is rejected, and so is the target itself.
        string fsp = string.Concat(lfg, new ReadOnlySpan<char>(in Path.DirectorySeparatorChar));
        string lfp = Path.GetFullPath(Path.Combine(ziel, pfad));
        // Sicherstellen, dass die Zielpfad unter dem
        // Zielverzeichnis bleibt (Zip-Slip-Schutz).
        if (!lfp.StartsWith(fsp, StringComparison.Ordinal))
            return null;

        return lfp;
    }

    /// <summary>
    /// Validates an entry name and rebuilds it with the platform separator; null means the name is
    /// rejected.
    /// </summary>
    private static string? Pfad(string pfad, int maxLaenge)
    {
        // MaxPfadlaenge defaults to 260 in ArchivGrenzen and applies to the raw name before
        // normalisation.
        if (pfad.Length == 0 || pfad.Length > maxLaenge
            || pfad.Contains('\0', StringComparison.Ordinal))
            return null;

        // Backslashes count as separators, so a leading backslash is caught by the next test just
        // like a leading slash.
        string norm = pfad.Replace('\\', '/');

        // Rooted names are refused, and so is any colon, which covers drive-qualified forms such
        // as C:x.
        if (norm.StartsWith('/') || norm.Contains(':', StringComparison.Ordinal))
            return null;

        // Trailing slashes are trimmed so a directory name like docs/ still yields non-empty
        // segments. An inner double slash, as in a//b, leaves an empty segment that is rejected
        // below.
        string[] lvt = norm.TrimEnd('/').Split('/');
        foreach (string pkd in lvt)
        {
            // Each segment must be non-empty, must differ from Schluessel.n and Schluessel.m, and
            // must not end in a space or a dot.
            if (pkd.Length == 0 || pkd == Schluessel.n || pkd == Schluessel.m
                || pkd.EndsWith(' ') || pkd.EndsWith('.'))
                return null;
        }

        // Example: docs\a.txt is normalised to docs/a.txt, split into docs and a.txt, and
        // recombined as docs/a.txt on Unix or docs\a.txt on Windows.
        return Path.Combine(lvt);
    }

    /// <summary>
    /// Entfernt das Zielverzeichnis samt Inhalt bei fehlgeschlagenem
    /// Entpacken.
    /// </summary>
    private static void BereinigeZiel(string ziel)
    {
        // Failures while deleting are swallowed so the original message still reaches the caller;
        // other exception types propagate.
        try
        {
            if (Directory.Exists(ziel))
                Directory.Delete(ziel, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Bereinigung ist kein fataler Fehler.
        }
    }
    #endregion
}
