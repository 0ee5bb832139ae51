/*
 * Provides read-only random access to a database file, a WAL file or an in-memory buffer through
 * one interface. Callers read by byte offset and get back the number of bytes actually read, which
 * is short only at end of data, and can use Stand to compare length and modification time against
 * earlier values. The file-backed implementation turns I/O failures into SqliteException with
 * Ioerr or Cantopen. OeffneFallsVorhanden returns null for a file that is absent or vanishes while
 * being opened.
 */
using Microsoft.Win32.SafeHandles;

namespace Wellavik.Data.Sqlite.Datei;

/// <summary>
/// Lesender Zugriff auf eine Datenbank- oder WAL-Datei oder auf Daten im Speicher.
/// </summary>
internal interface IRohdatei : IDisposable
{
    long Laenge { get; }

    /// <summary>Liest ab <paramref name="stelle"/> und liefert die Zahl der gelesenen
    /// Byte (kleiner als <c>ziel.Length</c> nur am Dateiende). Ein Lesefehler wird
    /// als <see cref="SqliteException"/> gemeldet.</summary>
    int Lies(long stelle, Span<byte> ziel);

    /// <summary>Länge und letzte Änderungszeit (UTC); ohne Änderungszeit
    /// <c>default</c>.</summary>
    (long Laenge, DateTime Aenderung) Stand() => (Laenge, default(DateTime));
}

internal sealed class Dateihandle : IRohdatei
{
    private readonly SafeFileHandle _handle;

    private Dateihandle(SafeFileHandle handle, long laenge) { _handle = handle; Laenge = laenge; }

    /// <summary>
    /// Set once when the file is opened; Stand queries the current length, so the two differ once
    /// the file grows or shrinks.
    /// </summary>
    public long Laenge { get; }

    internal static Dateihandle? OeffneFallsVorhanden(string pfad)
    {
        // The existence check can race with a deletion, so the catch blocks below handle a file
        // that disappears before the open.
        if (!File.Exists(pfad))
            return null;
        SafeFileHandle? h = null;
        try
        {
            h = File.OpenHandle(
                pfad, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.None);
            return new Dateihandle(h, RandomAccess.GetLength(h));
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException
                                  || (e is UnauthorizedAccessException && !File.Exists(pfad)))
        {
            // An access error counts as vanished only when the file no longer exists; any other
            // I/O or access error is reported as Ioerr.
            h?.Dispose();
            return null; // verschwunden.
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            h?.Dispose();
            throw new SqliteException(
                "Die Datei " + Path.GetFileName(pfad) + " kann nicht gelesen werden: " + e.Message,
                Sqlitecode.Ioerr, e);
        }
    }

    /// <summary>Öffnet eine Datei lesegeteilt und löschbar; andere Leser und
    /// Schreiber daneben stören nicht.</summary>
    internal static Dateihandle Oeffne(string pfad)
    {
        SafeFileHandle? h = null;
        try
        {
            h = File.OpenHandle(
                pfad, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.None);
            var laenge = RandomAccess.GetLength(h);
            return new Dateihandle(h, laenge);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            h?.Dispose();
            throw new SqliteException(
                "Die Datei kann nicht geöffnet werden: " + e.Message,
                Sqlitecode.Cantopen, e);
        }
    }

    /// <summary>Liest, bis <paramref name="ziel"/> voll oder das Dateiende
    /// erreicht ist.</summary>
    public int Lies(long stelle, Span<byte> ziel)
    {
        var gelesen = 0;
        try
        {
            while (gelesen < ziel.Length)
            {
                // RandomAccess.Read may return fewer bytes than asked for, so the loop continues
                // at the advanced offset; 0 means end of file. For example, 4096 bytes requested
                // with 1000 left in the file returns 1000.
                var n = RandomAccess.Read(_handle, ziel[gelesen..], stelle + gelesen);
                if (n <= 0) break;
                gelesen += n;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SqliteException("Lesefehler in der Datei: " + e.Message, Sqlitecode.Ioerr, e);
        }
        return gelesen;
    }

    public (long Laenge, DateTime Aenderung) Stand()
    {
        try
        {
            // Overrides the interface default so callers also get the last write time for change
            // detection.
            return (RandomAccess.GetLength(_handle), File.GetLastWriteTimeUtc(_handle));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SqliteException("Lesefehler in der Datei: " + e.Message, Sqlitecode.Ioerr, e);
        }
    }

    public void Dispose() => _handle.Dispose();
}

internal sealed class Speicherdatei : IRohdatei
{
    private readonly ReadOnlyMemory<byte> _inhalt;

    public Speicherdatei(ReadOnlyMemory<byte> inhalt) => _inhalt = inhalt;
    public long Laenge => _inhalt.Length;

    public int Lies(long stelle, Span<byte> ziel)
    {
        // A negative offset or one at or past the end returns 0, just as a file read at end of
        // file would.
        if (stelle < 0 || stelle >= _inhalt.Length)
            return 0;
        // For example, with 100 bytes held, offset 90 and a 32-byte target, n = min(32, 10) = 10.
        var n = (int)Math.Min(ziel.Length, _inhalt.Length - stelle);
        _inhalt.Span.Slice((int)stelle, n).CopyTo(ziel);
        return n;
    }

    /// <summary>
    /// Holds no handle, so there is nothing to release.
    /// </summary>
    public void Dispose() { }
}
