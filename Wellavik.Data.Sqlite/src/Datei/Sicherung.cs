/*
 * Copies every page the page reader returns, from 1 up to its page count, into a new file with no
 * WAL. Page 1's header is patched on the way out. The target is checked first: it must not be a
 * directory, must not be the source, and must not exist unless it is empty. Its folder must exist.
 * Pages go to a temporary file in the same folder, which is flushed to disk and then moved onto
 * the target. On any failure the temporary file is deleted.
 */
using System.Buffers.Binary;
using System.IO;

namespace Wellavik.Data.Sqlite.Datei;

/// <summary>
/// Schreibt für <c>VACUUM INTO</c> eine Kopie der Datenbank, wie sie der
/// Seitenleser sieht (Seiten aus Datei und WAL), als Datei ohne WAL. Die Kopie
/// entsteht unter einem vorläufigen Namen im Zielordner und wird erst am Ende
/// umbenannt.
/// </summary>
internal static class Sicherung
{
    internal static void Schreibe(Seitenleser seiten, string quelle, string ziel)
    {
        SqliteException Nein(string grund) =>
            new("VACUUM INTO: " + grund, Sqlitecode.Cantopen);
        var zielPfad = SqliteConnection.Vollpfad(ziel, Nein);
        if (Directory.Exists(zielPfad))
            throw Nein("„" + zielPfad + "“ ist ein Verzeichnis.");
        // Paths compare case-insensitively on Windows, otherwise exactly.
        if (quelle is not null
            && string.Equals(Path.GetFullPath(quelle), zielPfad, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new SqliteException("VACUUM INTO: Das Ziel ist die Quelle selbst.", Sqlitecode.Error);
        // An existing empty target is allowed and is replaced by the move at the end.
        if (File.Exists(zielPfad) && new FileInfo(zielPfad).Length > 0)
            throw new SqliteException("VACUUM INTO: „" + zielPfad + "“ gibt es schon (das Ziel darf nicht bestehen oder muss leer sein).", Sqlitecode.Error);
        var ordner = Path.GetDirectoryName(zielPfad);
        if (ordner is null || !Directory.Exists(ordner))
            throw Nein("den Ordner von „" + zielPfad + "“ gibt es nicht.");
        // The temporary file sits in the target folder, with a leading dot and 12 hex digits from
        // a new GUID, so the final move stays within one folder.
        var tmp = Path.Combine(ordner, "." + Path.GetFileName(zielPfad) + "."
            + Guid.NewGuid().ToString("N")[..12] + ".wellavik-tmp");
        try
        {
            var strom = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024);
            try
            {
                var kopf = seiten.Kopf;
                // An empty database yields a zero-byte file.
                if (!kopf.Leer)
                {
                    var seite = new byte[seiten.Seitengroesse];
                    // n != 0 ends the loop if n wraps past uint.MaxValue.
                    for (uint n = 1; n <= seiten.Seitenzahl && n != 0; n++)
                    {
                        // The lock-byte page is written as zeros so every later page n stays at
                        // offset (n − 1) × page size.
                        if (n == kopf.Sperrseite)
                            Array.Clear(seite);
                        else
                            seiten.LiesUngecacht(n, 1, seite);
                        if (n == 1)
                        {
                            // Schreib- und Leseversion 1: kein WAL.
                            seite[18] = 1;
                            seite[19] = 1;
                            // Seitenzahl im Kopf (Byte 28).
                            BinaryPrimitives.WriteUInt32BigEndian(seite.AsSpan(28), seiten.Seitenzahl);
                            // Byte 92 erhält den Änderungszähler aus Byte 24.
                            BinaryPrimitives.WriteUInt32BigEndian(seite.AsSpan(92), BinaryPrimitives.ReadUInt32BigEndian(seite.AsSpan(24)));
                        }
                        strom.Write(seite);
                    }
                }
                // Forces the data to disk before the rename, so the target name never points at a
                // partly written copy.
                strom.Flush(true);
            }
            finally { strom.Dispose(); }
            File.Move(tmp, zielPfad, File.Exists(zielPfad));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // I/O and access errors are wrapped as Ioerr; any other exception is rethrown
            // unchanged after the same cleanup.
            TryLoesche(tmp);
            throw new SqliteException(
                "VACUUM INTO: „" + zielPfad + "“ lässt sich nicht schreiben: " + e.Message,
                Sqlitecode.Ioerr, e);
        }
        catch
        {
            TryLoesche(tmp);
            throw;
        }
    }

    private static void TryLoesche(string pfad)
    {
        // Failures while deleting are ignored so that the exception that caused the cleanup is the
        // one reported.
        try { File.Delete(pfad); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
