namespace AlnoTo.Kompression;

using System.Formats.Tar;
using System.IO.Compression;

/// <summary>Grenzen für das sichere Entpacken von Archiven aus dem Internet.</summary>
/// <param name="MaxBytes">Die höchste erlaubte Summe entpackter Bytes.</param>
/// <param name="MaxEintraege">Die höchste erlaubte Zahl von Einträgen.</param>
/// <param name="MaxBytesJeEintrag">Die höchste erlaubte Grösse eines einzelnen Eintrags.</param>
/// <param name="MaxPfadlaenge">Die längste erlaubte Pfadangabe eines Eintrags.</param>
public sealed record ArchivGrenzen(
    long MaxBytes,
    int MaxEintraege,
    long MaxBytesJeEintrag,
    int MaxPfadlaenge = 260);

/// <summary>
/// Entpackt <c>.zip</c>- und <c>.tar.gz</c>-Archive in einen Zielordner.
/// </summary>
/// <remarks>
/// <para>Einträge mit absolutem Pfad, Doppelpunkt, NUL-Zeichen, Überlänge, leeren,
/// <c>.</c>- oder <c>..</c>-Bestandteilen oder Bestandteilen mit nachgestelltem Punkt oder
/// Leerzeichen werden abgewiesen, ebenso Verweise sowie Geräte, Pfeifen und andere Arten
/// im <c>tar</c>.</para>
/// <para>Ein Rückgabewert ungleich <c>null</c> nennt, weshalb nicht entpackt wurde; der
/// Zielordner wird dann gelöscht.</para>
/// </remarks>
public static class Archiv
{
    private const int Puffergroesse = 81920;

    /// <summary>Entpackt ein <c>.zip</c>-Archiv in den Zielordner.</summary>
    /// <param name="datei">Der Pfad des Archivs auf der Platte; nicht <c>null</c>.</param>
    /// <param name="ziel">Der Zielordner; nicht <c>null</c>, leer oder noch nicht vorhanden.</param>
    /// <param name="grenzen">Die Grenzen des Entpackens; nicht <c>null</c></param>
    /// <returns><c>null</c> nach dem Entpacken; sonst der Grund, weshalb nicht entpackt wurde</returns>
    public static string? EntpackeZip(string datei, string ziel, ArchivGrenzen grenzen) =>
        Entpacke(datei, ziel, grenzen, EntpackeZipRoh);

    /// <summary>Entpackt ein <c>.tar.gz</c>-Archiv in den Zielordner.</summary>
    /// <param name="datei">Der Pfad des Archivs auf der Platte; nicht <c>null</c>.</param>
    /// <param name="ziel">Der Zielordner; nicht <c>null</c>, leer oder noch nicht vorhanden.</param>
    /// <param name="grenzen">Die Grenzen des Entpackens; nicht <c>null</c></param>
    /// <returns><c>null</c> nach dem Entpacken; sonst der Grund, weshalb nicht entpackt wurde</returns>
    public static string? EntpackeTarGz(string datei, string ziel, ArchivGrenzen grenzen) =>
        Entpacke(datei, ziel, grenzen, EntpackeTarGzRoh);

    /// <summary>
    /// Every public entry point goes through here, so null checks, the empty-folder rule and
    /// cleanup on failure hold for both formats.
    /// </summary>
    private static string? Entpacke(string datei, string ziel, ArchivGrenzen grenzen,
        Func<string, string, ArchivGrenzen, string?> roh)
    {
        ArgumentNullException.ThrowIfNull(datei);
        ArgumentNullException.ThrowIfNull(ziel);
        ArgumentNullException.ThrowIfNull(grenzen);
        if (!File.Exists(datei))
            return "Die Datei gibt es nicht: " + datei;
        // A non-empty target is refused before anything is created, so the cleanup below can never
        // delete files that were already there.
        if (Directory.Exists(ziel) && Directory.EnumerateFileSystemEntries(ziel).Any())
            return "Der Zielordner ist nicht leer: " + ziel;
        // Ablehnung und Fehler lassen keinen halb entpackten Zielordner zurück.
        string? fehler;
        try
        {
            // CreateDirectory is a no-op when the folder exists, which is why an existing empty
            // folder is accepted.
            Directory.CreateDirectory(ziel);
            fehler = roh(datei, ziel, grenzen);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or NotSupportedException or ArgumentException or FormatException)
        {
            fehler = "Das Archiv liess sich nicht entpacken: " + ex.Message;
        }
        // Any refusal or caught exception removes the whole target folder, including a folder that
        // existed empty before the call.
        if (fehler != null)
            LoescheLeise(ziel);
        return fehler;
    }

    // ------------------------------------------------------------------------ .zip

    private static string? EntpackeZipRoh(string datei, string ziel, ArchivGrenzen g)
    {
        // Entries.Count is read from the central directory, so the entry limit applies before any
        // data is decompressed.
        using var archiv = ZipFile.OpenRead(datei);
        if (archiv.Entries.Count > g.MaxEintraege)
            return $"Das Archiv hat mehr als {g.MaxEintraege} Einträge.";
        // Erst alles prüfen, dann schreiben: ein abgewiesenes Archiv hinterlässt nichts.
        long gesamt = 0;
        foreach (var e in archiv.Entries)
        {
            // Length is the size the archive declares; Schreibe checks it again against the bytes
            // actually read.
            if (e.Length > g.MaxBytesJeEintrag)
                return $"„{e.FullName}“ ist grösser als {g.MaxBytesJeEintrag} Bytes.";
            gesamt += e.Length;
            if (gesamt > g.MaxBytes)
                return $"Das Archiv ist entpackt grösser als {g.MaxBytes} Bytes.";
            // Verweise: Dateiart steht in den oberen 16 Bit der DOS- oder Unix-Attribute
            if ((e.ExternalAttributes >> 16 & 0xF000) == 0xA000)
                return $"„{e.FullName}“ ist ein Verweis; Verweise sind nicht erlaubt.";
            if (SichererName(e.FullName, g.MaxPfadlaenge) == null)
                return $"„{e.FullName}“ ist kein erlaubter Pfad im Archiv.";
        }
        // The second pass writes only after every entry has passed the checks in the first pass.
        foreach (var e in archiv.Entries)
        {
            var ziel2 = Zielpfad(ziel, e.FullName, g, out var ordner);
            if (ziel2 == null)
                return $"„{e.FullName}“ zeigt aus dem Archiv hinaus.";
            if (ordner)
            {
                Directory.CreateDirectory(ziel2);
                continue;
            }
            using var quelle = e.Open();
            // The cap is the declared length, so a stream that yields more than it announced is
            // refused midway.
            if (!Schreibe(quelle, ziel2, Math.Min(e.Length, g.MaxBytesJeEintrag)))
                return $"„{e.FullName}“ ist grösser als angegeben.";
        }
        return null;
    }

    // ----------------------------------------------------------------------- .tar.gz

    private static string? EntpackeTarGzRoh(string datei, string ziel, ArchivGrenzen g)
    {
        using var roh = File.OpenRead(datei);
        using var gz = new GZipStream(roh, CompressionMode.Decompress);
        // The tar is read as a single stream, so checks and writes happen entry by entry, and a
        // late refusal leaves earlier files in place until cleanup.
        using var tar = new TarReader(gz);
        int anzahl = 0;
        long gesamt = 0;
        TarEntry? eintrag;
        while ((eintrag = tar.GetNextEntry()) != null)
        {
            // The count includes directories and is raised before the type check, so refused
            // entries count as well.
            if (++anzahl > g.MaxEintraege)
                return $"Das Archiv hat mehr als {g.MaxEintraege} Einträge.";
            switch (eintrag.EntryType)
            {
                case TarEntryType.Directory:
                case TarEntryType.RegularFile:
                case TarEntryType.V7RegularFile:
                case TarEntryType.ContiguousFile:
                    break;
                case TarEntryType.HardLink:
                case TarEntryType.SymbolicLink:
                    return $"„{eintrag.Name}“ ist ein Verweis; Verweise sind nicht erlaubt.";
                case TarEntryType.GlobalExtendedAttributes:
                case TarEntryType.ExtendedAttributes:
                    // These header records are skipped without counting toward the byte limits.
                    continue; // entpackt nur, was hinter ihnen steht; Grenzen greifen dort
                default:
                    return $"„{eintrag.Name}“ hat eine nicht erlaubte Art ({eintrag.EntryType}).";
            }
            // The name is checked before any directory or file is created for this entry.
            if (SichererName(eintrag.Name, g.MaxPfadlaenge) == null
                || Zielpfad(ziel, eintrag.Name, g, out var ordner) is not { } pfad)
                return $"„{eintrag.Name}“ ist kein erlaubter Pfad im Archiv.";
            if (eintrag.EntryType == TarEntryType.Directory)
            {
                Directory.CreateDirectory(pfad);
                continue;
            }
            // Directories skip the size limits; for files the declared length is checked before
            // writing, and Schreibe checks it again while writing.
            if (eintrag.Length > g.MaxBytesJeEintrag)
                return $"„{eintrag.Name}“ ist grösser als {g.MaxBytesJeEintrag} Bytes.";
            gesamt += eintrag.Length;
            if (gesamt > g.MaxBytes)
                return $"Das Archiv ist entpackt grösser als {g.MaxBytes} Bytes.";
            // Ohne Datenstrom: Datei der Länge null
            if (eintrag.DataStream == null)
            {
                // The parent folder is created here too, because without a data stream Schreibe,
                // which would otherwise create it, is never called.
                Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
                using var _ = File.Create(pfad);
                continue;
            }
            if (!Schreibe(eintrag.DataStream, pfad, eintrag.Length))
                return $"„{eintrag.Name}“ ist grösser als angegeben.";
        }
        return null;
    }

    // ------------------------------------------------------------- Hilfsroutinen

    private static bool Schreibe(Stream quelle, string pfad, long max)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        // CreateNew throws IOException when the file exists, so two entries with the same name
        // make the whole extraction fail and trigger cleanup.
        using var ziel = new FileStream(pfad, FileMode.CreateNew, FileAccess.Write);
        var puffer = new byte[Puffergroesse];
        long summe = 0;
        int n;
        while ((n = quelle.Read(puffer, 0, puffer.Length)) > 0)
        {
            summe += n;
            // The check runs before Write, so at most max bytes reach disk; a partial file is
            // removed by cleanup.
            if (summe > max)
                return false; // der Eintrag ist grösser als er sich angibt
            ziel.Write(puffer, 0, n);
        }
        return true;
    }

    /// <summary>Der Pfad im Zielordner; <c>null</c>, wenn der Name nicht sicher ist oder nicht
    /// unter dem Zielordner liegt.</summary>
    private static string? Zielpfad(string ziel, string name, ArchivGrenzen g, out bool ordner)
    {
        // The folder flag comes from the raw name, since SichererName strips the trailing slash.
        ordner = name.EndsWith('/') || name.EndsWith('\\');
        var sicher = SichererName(name, g.MaxPfadlaenge);
        if (sicher == null)
            return null;
        var stamm = Path.GetFullPath(ziel);
        // Without a trailing separator, a sibling such as "ziel2" would pass the prefix test for
        // "ziel".
        if (!Path.EndsInDirectorySeparator(stamm))
            stamm = string.Concat(stamm, Path.DirectorySeparatorChar);
        var pfad = Path.GetFullPath(Path.Combine(ziel, sicher));
        // Ordinal comparison is case-sensitive; SichererName has already refused ".." and rooted
        // names, so this is a second line of defence.
        if (!pfad.StartsWith(stamm, StringComparison.Ordinal))
            return null;
        return pfad;
    }

    /// <summary>Der Name, sofern er gefahrlos unter einem Zielordner liegt.</summary>
    private static string? SichererName(string name, int maxLaenge)
    {
        // Example: the default limit of 260 refuses any name of 261 characters or more.
        if (name.Length == 0
            || name.Length > maxLaenge
            || name.Contains('\0', StringComparison.Ordinal))
            return null;
        // Backslashes count as separators on every platform, so "a\..\b" is refused just like
        // "a/../b".
        var gesamt = name.Replace('\\', '/');
        // A colon would allow drive letters such as "C:x" or alternate data streams on Windows.
        if (gesamt.StartsWith('/') || gesamt.Contains(':', StringComparison.Ordinal))
            return null;
        // Only trailing slashes are trimmed, so "a//b" yields an empty part and is refused.
        var teile = gesamt.TrimEnd('/').Split('/');
        foreach (var t in teile)
        {
            // Windows drops trailing dots and spaces, so "..." or "a." could resolve to a
            // different path than the one checked.
            if (t.Length == 0 || t == "." || t == ".." || t.EndsWith(' ') || t.EndsWith('.'))
                return null;
        }
        return Path.Combine(teile);
    }

    /// <summary>
    /// Cleanup errors are ignored so that the original reason for failure is still returned.
    /// </summary>
    private static void LoescheLeise(string ordner)
    {
        try
        {
            if (Directory.Exists(ordner))
                Directory.Delete(ordner, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // best effort
        }
    }
}
