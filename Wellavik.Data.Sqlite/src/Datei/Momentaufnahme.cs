using System.Buffers.Binary;

namespace Wellavik.Data.Sqlite.Datei;

/// <summary>
/// Momentaufnahme einer Datenbankdatei samt WAL: Kopf und Seitenleser. Was dabei im
/// WAL herausgekommen ist, wird verworfen, wenn der WAL unterdessen geändert
/// oder zurückgesetzt ist.
/// </summary>
internal sealed class Momentaufnahme : IDisposable
{
    // Byte 96 und 128 der -shm-Datei: Backfill-Marke und versuchte Backfill-Marke.
    private const int ShmBackfill = 96;
    private const int ShmBackfillVersucht = 128;
    /// <summary>
    /// Third state besides null (no -shm file) and 0 (file too short), so callers can tell an
    /// unreadable file from both.
    /// </summary>
    private const ulong ShmUnlesbar = ulong.MaxValue;

    private readonly IRohdatei _datei;
    private readonly string _pfad;
    private readonly byte[] _rohkopf;
    private readonly long _laenge;
    private readonly DateTime _zeit;
    private readonly Dateihandle? _walDatei;
    private readonly Walindex? _wal;
    private readonly Walzustand _walOhneIndex;
    private readonly ulong? _shm;

    private Momentaufnahme(
        IRohdatei datei, string pfad, byte[] rohkopf, long laenge, DateTime zeit,
        Dateihandle? walDatei, Walindex? wal, Walzustand walOhneIndex, ulong? shm, Dateikopf kopf)
    {
        _datei = datei; _pfad = pfad; _rohkopf = rohkopf; _laenge = laenge; _zeit = zeit;
        _walDatei = walDatei; _wal = wal; _walOhneIndex = walOhneIndex; _shm = shm;
        Kopf = kopf;
        Seiten = new Seitenleser(datei, kopf, wal, laenge);
    }

    internal Dateikopf Kopf { get; }
    internal Seitenleser Seiten { get; }
    internal bool MitWal => _wal is not null;

    internal static Momentaufnahme Nimm(IRohdatei datei, string? pfad, Beigaben? beigaben = null)
    {
        var b = beigaben ?? Beigaben.Alle;
        // The -shm and -wal files are looked for only when a path is known; data read from memory
        // never has them.
        var shm = pfad is not null && b.Shm ? LiesShm(pfad + "-shm") : null;
        var wal = pfad is not null && b.Wal ? Dateihandle.OeffneFallsVorhanden(pfad + "-wal") : null;
        try
        {
            // Taken before the header is read and kept even when the WAL is not used; with no WAL
            // it is the default value.
            var walOhneIndex = Walzustand.Von(wal);
            // Die ersten Byte der db-Datei entscheiden, nicht der Kopf in
            // Seite 1: der kann im WAL zu Hause sein.
            var (laenge, zeit) = datei.Stand();
            var rohkopf = new byte[100];
            var n = datei.Lies(0, rohkopf);
            // Bytes past a short read stay zero, so a file under 100 bytes fails the magic check
            // instead of holding stale bytes.
            rohkopf.AsSpan(n).Clear();

            Walindex? wx = null;
            if (wal is not null)
            {
                // An empty database file has no header, so page size 0 is passed on; a bad magic
                // or page size gives -1 and the WAL is ignored.
                var groesse = laenge == 0 ? 0 : SeitengroesseAusKopf(rohkopf);
                wx = groesse < 0 ? null : Walindex.Lies(wal, groesse);
            }
            if (wx is null)
            {
                var kopf = laenge == 0 ? Dateikopf.FuerLeereDatei() : Dateikopf.Lies(rohkopf, laenge);
                // A snapshot that does not use the WAL keeps no handle to it open.
                wal?.Dispose();
                // Set to null so the catch below cannot close the handle a second time if
                // construction throws.
                wal = null;
                return new Momentaufnahme(
                    datei, pfad!, rohkopf, laenge, zeit, null, null, walOhneIndex, shm, kopf);
            }
            return new Momentaufnahme(
                datei, pfad!, rohkopf, laenge, zeit, wal, wx, walOhneIndex, shm, KopfMitWal(rohkopf, laenge, wx));
        }
        catch
        {
            // On failure the WAL handle is closed here; after success it belongs to the snapshot
            // and is closed by Dispose.
            wal?.Dispose();
            throw;
        }
    }

    public void Dispose() => _walDatei?.Dispose();

    /// <summary>
    /// Ist die Datei noch so, wie sie bei der Aufnahme war: Länge, Zeit und Kopf gleich, der WAL
    /// unberührt (oder, ohne genutzten WAL, in demselben Zustand) und die Backfill-Marken gleich?
    /// </summary>
    internal bool Unveraendert()
    {
        var (laenge, zeit) = _datei.Stand();
        if (laenge != _laenge || zeit != _zeit)
            return false;
        Span<byte> rohkopf = stackalloc byte[100];
        rohkopf.Clear();
        _datei.Lies(0, rohkopf);
        if (!rohkopf.SequenceEqual(_rohkopf))
            return false;
        // Without a path there are no companion files to look at.
        if (_pfad is null)
            return true;
        if (_wal is not null)
            return WalUnberuehrt(_walDatei) && LiesShm(_pfad + "-shm") == _shm;
        using var wal = Dateihandle.OeffneFallsVorhanden(_pfad + "-wal");
        return Walzustand.Von(wal) == _walOhneIndex;
    }

    /// <summary>
    /// Ist der geliehene WAL noch der, aus dem gelesen wurde: Kopf unverändert
    /// und kein neuer Rahmen auf einer aus der Datei gelesenen Seite? Ein Rahmen
    /// für eine Seite, die nicht gelesen wurde, stört nicht.
    /// </summary>
    private bool WalUnberuehrt(Dateihandle? wal)
    {
        var wx = _wal!;
        // A WAL shorter than the indexed end has been truncated or reset since indexing.
        if (wal is null || wal.Laenge < wx.Ende)
            return false;
        Span<byte> rohkopf = stackalloc byte[32];
        // The first 32 header bytes include the salts, which change when the WAL is reset.
        if (wal.Lies(0, rohkopf) < rohkopf.Length || !rohkopf.SequenceEqual(wx.Kopf))
            return false;
        var gelesen = Seiten.AusDatei;
        Span<byte> rahmen = stackalloc byte[24];
        var stelle = wx.Ende;
        while (stelle + 24 <= wal.Laenge)
        {
            // Frames appended after the indexed end count only while their salt (frame bytes
            // 8..16) matches the header's bytes 16..24. The first mismatch ends the walk.
            if (wal.Lies(stelle, rahmen) < rahmen.Length || !rahmen[8..16].SequenceEqual(rohkopf[16..24]))
                break;
            // Only a new frame for a page that was read from the database file makes the snapshot
            // stale.
            if (gelesen.Contains(BinaryPrimitives.ReadUInt32BigEndian(rahmen)))
                return false;
            stelle += wx.Rahmenlaenge;
        }
        return true;
    }

    // Falsche Kennung oder ungültige Seitengrösse (unter 512 oder keine
    // Zweierpotenz) liefert -1 – dann wird der WAL nicht verwendet.
    private static int SeitengroesseAusKopf(ReadOnlySpan<byte> rohkopf)
    {
        if (!rohkopf[..16].SequenceEqual("SQLite format 3\0"u8))
            return -1;
        int g = BinaryPrimitives.ReadUInt16BigEndian(rohkopf[16..]);
        // 1 stands for 65536, which does not fit in 16 bits.
        g = g == 1 ? 65536 : g;
        // For example, 4096 is accepted; 256 and 1000 give -1.
        return g < 512 || !int.IsPow2(g) ? -1 : g;
    }

    /// <summary>
    /// Kopf aus Seite 1 – aus dem jüngsten WAL-Rahmen für Seite 1, wenn einer da
    /// ist, sonst aus der Datei; die Seitenzahl kommt aus dem WAL.
    /// </summary>
    private static Dateikopf KopfMitWal(byte[] rohkopf, long laenge, Walindex wal)
    {
        Span<byte> seite = stackalloc byte[100];
        if (wal.Stelle(1, out var stelle))
        {
            // A short frame read means the WAL shrank after it was indexed.
            if (wal.Datei.Lies(stelle, seite) < seite.Length)
                throw Dateifehler.Geaendert();
        }
        else rohkopf.CopyTo(seite);
        // The page count comes from the WAL, not from the copied header.
        var kopf = Dateikopf.Lies(seite, laenge, wal.Seitenzahl);
        if (kopf.Seitengroesse != wal.Seitengroesse)
            throw Dateifehler.Korrupt(1, "die Seitengrösse in Seite 1 aus dem WAL weicht von der des WAL ab.");
        return kopf;
    }

    /// <summary>
    /// <c>null</c> = keine -shm-Datei. Sonst die Backfill-Marke (Byte 96) in den
    /// oberen und die versuchte Backfill-Marke (Byte 128) in den unteren 32 Bit;
    /// 0, wenn die Datei dafür zu kurz ist, <see cref="ShmUnlesbar"/>, wenn sie
    /// sich nicht lesen lässt.
    /// </summary>
    private static ulong? LiesShm(string pfad)
    {
        if (!File.Exists(pfad))
            return null;
        Microsoft.Win32.SafeHandles.SafeFileHandle datei;
        try
        {
            datei = File.OpenHandle(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException
                                  || (e is UnauthorizedAccessException && !File.Exists(pfad)))
        {
            return null; // verschwunden.
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new SqliteException("Die Datei " + Path.GetFileName(pfad) + " kann nicht gelesen werden: " + e.Message, Sqlitecode.Ioerr, e);
        }
        using (datei)
        {
            try
            {
                Span<byte> backfill = stackalloc byte[4];
                Span<byte> rest = stackalloc byte[4];
                if (RandomAccess.Read(datei, backfill, ShmBackfill) < 4
                    || RandomAccess.Read(datei, rest, ShmBackfillVersucht) < 4)
                    return 0; // zu kurz
                // BitConverter reads in the machine's byte order. Example: backfill 5 and
                // attempted 7 give 0x0000000500000007.
                return (ulong)BitConverter.ToUInt32(backfill) << 32 | BitConverter.ToUInt32(rest);
            }
            catch (IOException)
            {
                // A read failure yields the marker; only a failure to open throws.
                return ShmUnlesbar; // nicht lesbar
            }
        }
    }

    private readonly record struct Walzustand(bool Vorhanden, long Laenge, UInt128 Kopf0, UInt128 Kopf1)
    {
        internal static Walzustand Von(Dateihandle? wal)
        {
            if (wal is null)
                return default;
            Span<byte> kopf = stackalloc byte[32];
            // Stack memory is not relied on to be zero, so a WAL shorter than 32 bytes gives zeros
            // in Kopf0 and Kopf1.
            kopf.Clear();
            wal.Lies(0, kopf);
            return new Walzustand(
                true, wal.Laenge,
                BinaryPrimitives.ReadUInt128BigEndian(kopf),
                BinaryPrimitives.ReadUInt128BigEndian(kopf[16..]));
        }
    }
}
