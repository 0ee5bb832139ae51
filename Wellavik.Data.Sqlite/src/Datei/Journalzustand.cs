/*
 * Captures a rollback journal's state: whether it exists, its length and last write time in UTC.
 * It also reads its first 28 bytes, split big-endian into three 64-bit words and one 32-bit word.
 * A missing file yields the all-default Keins; read failures become SqliteException with Ioerr.
 */
namespace Wellavik.Data.Sqlite.Datei;

using System.Buffers.Binary;

/// <summary>
/// Der Zustand des Journals (<c>-journal</c>): Vorhandensein, Länge, Zeit und
/// die ersten 28 Byte.
/// </summary>
internal readonly record struct Journalzustand(
    bool Vorhanden,
    long Laenge,
    DateTime Zeit,
    ulong Kopf0,
    ulong Kopf1,
    ulong Kopf2,
    uint Kopf3)
{
    internal static Journalzustand Keins => default;

    /// <summary>Ein vorhandenes, nicht leeres Journal mit gesetztem erstem Kopfbyte ist heiß.</summary>
    internal bool Heiss => Vorhanden && Laenge > 0 && Kopf0 >> 56 != 0;

    internal static Journalzustand Lies(string pfad)
    {
        // The early existence check spares an exception in the common case; the catches below
        // still cover the file vanishing before the open.
        if (!File.Exists(pfad))
            return Keins;
        Microsoft.Win32.SafeHandles.SafeFileHandle griff;
        try
        {
            griff = File.OpenHandle(pfad, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return Keins;
        }
        catch (UnauthorizedAccessException) when (!File.Exists(pfad))
        {
            // Access denied on a path that no longer exists counts as an absent journal rather
            // than an I/O error.
            return Keins;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SqliteException("Das Journal kann nicht gelesen werden: " + ex.Message,
                 Sqlitecode.Ioerr, ex);
        }
        using (griff)
        {
            try
            {
                Span<byte> kopf = stackalloc byte[28];
                // Zeroing matters for short files: a 10-byte journal gives Kopf0 from bytes 0–7,
                // Kopf1 with two real bytes and six zeros, and zero for the rest.
                kopf.Clear();
                var laenge = RandomAccess.GetLength(griff);
                var gelesen = 0;
                // A read may return fewer bytes than asked, so reading resumes at offset gelesen
                // until 28 bytes are in or a read returns 0.
                while (gelesen < kopf.Length)
                {
                    var n = RandomAccess.Read(griff, kopf[gelesen..], gelesen);
                    if (n <= 0)
                        break;
                    gelesen += n;
                }
                return new Journalzustand(true, laenge, File.GetLastWriteTimeUtc(griff),
                    BinaryPrimitives.ReadUInt64BigEndian(kopf),
                    BinaryPrimitives.ReadUInt64BigEndian(kopf[8..]),
                    BinaryPrimitives.ReadUInt64BigEndian(kopf[16..]),
                    BinaryPrimitives.ReadUInt32BigEndian(kopf[24..]));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new SqliteException("Das Journal kann nicht gelesen werden: " + ex.Message,
                    Sqlitecode.Ioerr, ex);
            }
        }
    }
}
