using System.Globalization;

namespace Wellavik.Data.Sqlite.Datei;

/// <summary>
/// Seitenweises Lesen mit einem kleinen Cache, der geleert wird, wenn er voll ist.
/// Seiten mit einem Rahmen im WAL werden von dort gelesen, alle anderen aus der
/// Datendatei.
/// </summary>
internal sealed class Seitenleser
{
    /// <summary>
    /// 4 MiB: at 4096 bytes per page that is 1024 pages, and never fewer than 16.
    /// </summary>
    internal const int VorgabeCache = 4 * 1024 * 1024;

    private readonly IRohdatei _datei;
    private readonly Walindex? _wal;
    private readonly long _dateilaenge;
    private readonly Dictionary<uint, byte[]> _cache = [];
    private readonly int _cacheSeiten;

    /// <summary>
    /// Every page read from the database file rather than the WAL; the WAL staleness check relies
    /// on it.
    /// </summary>
    internal HashSet<uint> AusDatei { get; } = [];

    internal Seitenleser(IRohdatei datei, Dateikopf kopf, Walindex? wal = null, long dateilaenge = -1, int cacheBytes = VorgabeCache)
    {
        _datei = datei; _wal = wal;
        _dateilaenge = dateilaenge < 0 ? datei.Laenge : dateilaenge;
        Kopf = kopf;
        _cacheSeiten = Math.Max(16, cacheBytes / kopf.Seitengroesse);
        // Die letzte Seite, die Datei oder WAL wirklich enthalten, höchstens die
        // Seitenzahl des Kopfs.
        var ausDatei = (_dateilaenge + kopf.Seitengroesse - 1) / kopf.Seitengroesse;
        if (wal is not null)
            ausDatei = Math.Max(ausDatei, wal.HoechsteSeite);
        Deckel = (uint)Math.Min(kopf.Seitenzahl, ausDatei);
    }

    internal Dateikopf Kopf { get; }
    internal int Seitengroesse => Kopf.Seitengroesse;
    internal int Nutzbar => Kopf.Nutzbar;
    internal uint Seitenzahl => Kopf.Seitenzahl;

    /// <summary>Die höchste Seitennummer, die Datei oder WAL tatsächlich enthalten,
    /// höchstens die Seitenzahl des Kopfs.</summary>
    internal uint Deckel { get; }

    internal int WalRahmen => _wal?.Rahmen ?? 0;

    internal long Lesezugriffe { get; private set; }

    internal void PruefeNummer(uint nummer, uint von)
    {
        if (nummer == 0 || nummer > Seitenzahl)
            throw Dateifehler.Korrupt(von,
                string.Create(CultureInfo.InvariantCulture, $"Verweis auf Seite {nummer} ausserhalb von 1 bis {Seitenzahl}."));
        if (nummer == Kopf.Sperrseite) // fileformat2.html § 1.4
            throw Dateifehler.Korrupt(von,
                string.Create(CultureInfo.InvariantCulture, $"Verweis auf die Lock-Byte-Seite {nummer} (fileformat2.html 1.4)."));
    }

    internal byte[] Seite(uint nummer, uint von)
    {
        // A hit skips PruefeNummer; only numbers that passed it get into the cache.
        if (_cache.TryGetValue(nummer, out var c))
            return c;
        PruefeNummer(nummer, von);
        var daten = new byte[Seitengroesse];
        LiesRoh(nummer, daten);
        // The whole cache is dropped when full. Arrays handed out earlier remain with their
        // callers and are not reused.
        if (_cache.Count >= _cacheSeiten)
            _cache.Clear();
        _cache[nummer] = daten;
        return daten;
    }

    /// <summary>Wie <see cref="Seite(uint,uint)"/>, aber nur innere B-Baum-Seiten
    /// (Art 2 oder 5) kommen in den Cache; andere Seiten werden in
    /// <paramref name="puffer"/> gelesen und so zurückgegeben.</summary>
    internal byte[] SeiteFuerZeiger(uint nummer, uint von, ref byte[]? puffer)
    {
        if (_cache.TryGetValue(nummer, out var c))
            return c;
        PruefeNummer(nummer, von);
        puffer ??= new byte[Seitengroesse];
        LiesRoh(nummer, puffer);
        // On page 1 the B-tree header comes after the 100-byte file header.
        var kopf = nummer == 1 ? 100 : 0;
        if (puffer[kopf] is 2 or 5)
        {
            // Cloned because the caller reuses puffer for the next read.
            c = (byte[])puffer.Clone();
            if (_cache.Count >= _cacheSeiten)
                _cache.Clear();
            _cache[nummer] = c;
            return c;
        }
        return puffer;
    }

    /// <summary>Liest die Seite am Cache vorbei.</summary>
    internal void LiesUngecacht(uint nummer, uint von, Span<byte> ziel)
    {
        PruefeNummer(nummer, von);
        LiesRoh(nummer, ziel);
    }

    /// <summary>Der Anfang einer Seite, so lang wie <paramref name="ziel"/>, ohne
    /// den Seiten-Cache zu füllen.</summary>
    internal void LiesAnfang(uint nummer, Span<byte> ziel)
    {
        var seite = new byte[Seitengroesse];
        LiesRoh(nummer, seite);
        seite.AsSpan(0, ziel.Length).CopyTo(ziel);
    }

    private void LiesRoh(uint nummer, Span<byte> ziel)
    {
        Lesezugriffe++;
        // ziel must be at least one page long; a shorter span throws here.
        var gross = ziel[..Seitengroesse];
        if (_wal is not null && _wal.Stelle(nummer, out var stelle))
        {
            if (_wal.Datei.Lies(stelle, gross) != Seitengroesse)
                throw Dateifehler.Geaendert();
            return;
        }
        AusDatei.Add(nummer);
        // uint times int is computed as long, so large page numbers do not overflow. Example: page
        // 3 at 4096 bytes starts at 8192.
        var g = (nummer - 1u) * Seitengroesse;
        var gelesen = _datei.Lies(g, gross);
        // Bytes inside the length seen at snapshot time must be there, or the file shrank. Bytes
        // beyond it are returned as zeros.
        var vorDatei = (int)Math.Clamp(_dateilaenge - g, 0, Seitengroesse);
        if (gelesen < vorDatei)
            throw Dateifehler.Geaendert();
        if (gelesen < Seitengroesse)
            gross[gelesen..].Clear();
    }
}
